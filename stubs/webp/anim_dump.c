/* A stand-in for libwebp's example tool anim_dump, which Debian does not package.
   Used by src/SolreNia/WebpCodec.cs (Decode), which runs
     anim_dump.exe -pam -folder . -prefix frame_ input.webp
   Writes every composited frame as <folder>/<prefix>NNNN.pam (RGBA PAM), starting at 0000.
   Exits 0 on success, 1 with a message on stderr otherwise. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <webp/demux.h>

static int fail(const char *msg, const char *arg) {
  fprintf(stderr, "anim_dump: %s%s%s\n", msg, arg ? ": " : "", arg ? arg : "");
  return 1;
}

static int read_file(const char *path, uint8_t **data, size_t *size) {
  FILE *f = fopen(path, "rb");
  long n;
  if (!f) return 0;
  if (fseek(f, 0, SEEK_END) != 0 || (n = ftell(f)) < 0 || fseek(f, 0, SEEK_SET) != 0) { fclose(f); return 0; }
  *data = (uint8_t *)malloc(n > 0 ? (size_t)n : 1);
  if (!*data || fread(*data, 1, (size_t)n, f) != (size_t)n) { fclose(f); free(*data); *data = NULL; return 0; }
  fclose(f);
  *size = (size_t)n;
  return 1;
}

static int write_pam(const char *path, const uint8_t *rgba, int w, int h) {
  FILE *f = fopen(path, "wb");
  int ok;
  if (!f) return 0;
  ok = fprintf(f, "P7\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n", w, h) > 0
       && fwrite(rgba, 1, (size_t)w * h * 4, f) == (size_t)w * h * 4;
  return fclose(f) == 0 && ok;
}

int main(int argc, char **argv) {
  const char *folder = ".", *prefix = "dump_", *input = NULL;
  uint8_t *bytes = NULL;
  size_t size = 0;
  WebPData data;
  WebPAnimDecoderOptions opt;
  WebPAnimDecoder *dec;
  WebPAnimInfo info;
  int i, frame = 0, rc = 0;

  for (i = 1; i < argc; i++) {
    if (!strcmp(argv[i], "-pam")) continue;
    else if (!strcmp(argv[i], "-folder") && i + 1 < argc) folder = argv[++i];
    else if (!strcmp(argv[i], "-prefix") && i + 1 < argc) prefix = argv[++i];
    else if (argv[i][0] == '-' && argv[i][1] != '\0') return fail("unknown option", argv[i]);
    else if (!input) input = argv[i];
    else return fail("only one input file is supported", argv[i]);
  }
  if (!input) return fail("usage: anim_dump [-pam] [-folder DIR] [-prefix P] file.webp", NULL);
  if (!read_file(input, &bytes, &size)) return fail("cannot read", input);

  if (!WebPAnimDecoderOptionsInit(&opt)) { free(bytes); return fail("libwebp version mismatch", NULL); }
  opt.color_mode = MODE_RGBA;
  opt.use_threads = 0;
  data.bytes = bytes;
  data.size = size;
  dec = WebPAnimDecoderNew(&data, &opt);
  if (!dec || !WebPAnimDecoderGetInfo(dec, &info)) {
    WebPAnimDecoderDelete(dec); free(bytes);
    return fail("not a valid WebP file", input);
  }

  while (WebPAnimDecoderHasMoreFrames(dec)) {
    uint8_t *rgba;
    int timestamp;
    char *path;
    size_t len;
    if (!WebPAnimDecoderGetNext(dec, &rgba, &timestamp)) { rc = fail("error decoding frame", input); break; }
    len = strlen(folder) + strlen(prefix) + 16;
    path = (char *)malloc(len);
    if (!path) { rc = fail("out of memory", NULL); break; }
    snprintf(path, len, "%s/%s%04d.pam", folder, prefix, frame);
    if (!write_pam(path, rgba, (int)info.canvas_width, (int)info.canvas_height)) {
      rc = fail("cannot write", path); free(path); break;
    }
    free(path);
    frame++;
  }
  if (rc == 0 && frame == 0) rc = fail("no frames decoded", input);

  WebPAnimDecoderDelete(dec);
  free(bytes);
  return rc;
}
