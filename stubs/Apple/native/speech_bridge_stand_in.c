/*
 * Stand-in for the app's speech bridge (libatoi_speech_bridge.dylib: the OS's on-device speech
 * recogniser behind C entry points). It hands on to Debian's pocketsphinx: en-US is there when
 * pocketsphinx_continuous and the pocketsphinx-en-us model are installed, other locales are not.
 * A transcription turns the audio into 16 kHz mono with ffmpeg, recognises it and answers the
 * words with their start and end times in seconds; a line is given back as written. The install
 * has nothing to fetch and answers the probe. Every string returned is malloc'd and freed by
 * atoi_speech_free.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <unistd.h>
#include <sys/wait.h>

extern char **environ;

#define MODEL "/usr/share/pocketsphinx/model/en-us"

static char *copy(const char *s)
{
    size_t n = strlen(s) + 1;
    char *p = malloc(n);
    if (p) memcpy(p, s, n);
    return p;
}

/* The recogniser program on the PATH. */
static int have_recogniser(void)
{
    const char *path = getenv("PATH");
    char dir[4096], f[4200];
    while (path && *path)
    {
        size_t n = strcspn(path, ":");
        snprintf(dir, sizeof dir, "%.*s", (int)n, path);
        snprintf(f, sizeof f, "%s/pocketsphinx_continuous", n ? dir : ".");
        if (access(f, X_OK) == 0) return 1;
        path += n + (path[n] == ':');
    }
    return 0;
}

/* The en-US acoustic model, language model and dictionary. */
static int have_model(void)
{
    return access(MODEL "/en-us/mdef", R_OK) == 0 && access(MODEL "/en-us.lm.bin", R_OK) == 0
        && access(MODEL "/cmudict-en-us.dict", R_OK) == 0;
}

static int is_en_us(const char *locale)
{
    return locale && (strcmp(locale, "en-US") == 0 || strcmp(locale, "en_US") == 0);
}

char *atoi_speech_probe(const char *locale)
{
    char b[256];
    int api = have_recogniser(), model = api && have_model(), ok = model && is_en_us(locale);
    snprintf(b, sizeof b, "{\"locale\":\"%.64s\",\"api\":%s,\"isAvailable\":%s,\"installed_exact\":%s,\"supported\":[%s]}",
             locale ? locale : "", api ? "true" : "false", ok ? "true" : "false", ok ? "true" : "false",
             model ? "\"en-US\"" : "");
    return copy(b);
}

char *atoi_speech_install(const char *locale) { return atoi_speech_probe(locale); }

double atoi_speech_install_progress(void) { return -1; }

/* Runs argv with stdout to out_fd (or /dev/null) and stdin and stderr on /dev/null; the exit
   status (0 too when the child was reaped elsewhere, as the caller then reads what it wrote). */
static int run(char *const argv[], int out_fd)
{
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    if (out_fd >= 0) posix_spawn_file_actions_adddup2(&fa, out_fd, 1);
    else posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int r = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    if (r != 0) return -1;
    int st;
    while (waitpid(pid, &st, 0) < 0)
        if (errno != EINTR) return errno == ECHILD ? 0 : -1;
    return WIFEXITED(st) ? WEXITSTATUS(st) : -1;
}

/* Appends to a growing string. */
static int add(char **b, size_t *n, size_t *cap, const char *s)
{
    size_t k = strlen(s);
    if (*n + k + 1 > *cap)
    {
        size_t c = (*cap + k + 1) * 2;
        char *p = realloc(*b, c);
        if (!p) return 0;
        *b = p; *cap = c;
    }
    memcpy(*b + *n, s, k + 1);
    *n += k;
    return 1;
}

char *atoi_speech_transcribe(const char *path, const char *locale)
{
    if (!is_en_us(locale) || !have_recogniser() || !have_model())
        return copy("{\"error\":\"no speech recogniser for this locale on this machine\"}");
    const char *tmp = getenv("TMPDIR");
    char wav[4200];
    snprintf(wav, sizeof wav, "%s/atoi_speech_XXXXXX.wav", tmp && *tmp ? tmp : "/tmp");
    int fd = mkstemps(wav, 4);
    if (fd < 0) return copy("{\"error\":\"no scratch file\"}");
    close(fd);
    char *conv[] = { "ffmpeg", "-nostdin", "-v", "error", "-y", "-i", (char *)path, "-ac", "1", "-ar", "16000",
                     "-c:a", "pcm_s16le", wav, NULL };
    if (run(conv, -1) != 0)
    {
        unlink(wav);
        return copy("{\"error\":\"the audio could not be read\"}");
    }
    FILE *out = tmpfile();
    char *rec[] = { "pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-hmm", MODEL "/en-us",
                    "-lm", MODEL "/en-us.lm.bin", "-dict", MODEL "/cmudict-en-us.dict", NULL };
    int st = out ? run(rec, fileno(out)) : -1;
    unlink(wav);
    if (st != 0)
    {
        if (out) fclose(out);
        return copy("{\"error\":\"the recogniser failed\"}");
    }
    rewind(out);

    /* Word lines read "word start end confidence"; fillers (<s>, <sil>, [NOISE], ++…++) are left
       out and an alternate pronunciation's "(2)" is dropped. The hypothesis lines do not parse. */
    char *b = NULL;
    size_t n = 0, cap = 0;
    int first = 1, ok = add(&b, &n, &cap, "{\"tokens\":[");
    char line[1024], word[256], item[1200];
    double s, e, c;
    char tail;
    while (ok && fgets(line, sizeof line, out))
    {
        if (sscanf(line, "%255s %lf %lf %lf %c", word, &s, &e, &c, &tail) != 4) continue;
        if (word[0] == '<' || word[0] == '[' || word[0] == '+') continue;
        char *paren = strchr(word, '(');
        if (paren && paren != word) *paren = 0;
        char esc[520], *q = esc;
        for (const char *w = word; *w; w++)
        {
            if (*w == '"' || *w == '\\') *q++ = '\\';
            *q++ = *w;
        }
        *q = 0;
        snprintf(item, sizeof item, "%s{\"latin\":\"%s\",\"start\":%.3f,\"end\":%.3f}", first ? "" : ",", esc, s, e);
        ok = add(&b, &n, &cap, item);
        first = 0;
    }
    fclose(out);
    if (!ok || !add(&b, &n, &cap, "]}"))
    {
        free(b);
        return copy("{\"error\":\"out of memory\"}");
    }
    return b;
}

char *atoi_speech_latin(const char *text) { return copy(text ? text : ""); }

void atoi_speech_free(char *p) { free(p); }
