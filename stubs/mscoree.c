/* Stand-in for mscoree.dll's strong-name verification under Mono. The work is handed on to Mono's
 * sn tool (Debian's mono-devel): its exit status alone decides the answer. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

unsigned char StrongNameSignatureVerificationEx(const uint16_t *path, unsigned char forceVerification, unsigned char *wasVerified)
{
    size_t length = 0;
    int status = -1;
    pid_t pid = -1;

    while (path[length])
        length++;
    /* Each UTF-16 unit takes at most three UTF-8 bytes, and a surrogate pair four. */
    char *utf8 = calloc(length * 3 + 1, 1);
    char *in = (char *)path, *out = utf8;
    size_t inLeft = length * 2, outLeft = length * 3;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (utf8 && converter != (iconv_t)-1 && iconv(converter, &in, &inLeft, &out, &outLeft) != (size_t)-1)
        pid = fork();
    if (pid == 0)
    {
        execlp("sn", "sn", "-q", forceVerification ? "-vf" : "-v", utf8, (char *)NULL);
        _exit(127);
    }
    if (pid > 0)
    {
        while (waitpid(pid, &status, 0) < 0 && errno == EINTR)
        {
        }
    }
    if (converter != (iconv_t)-1)
        iconv_close(converter);
    free(utf8);
    *wasVerified = pid > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0;
    return *wasVerified;
}
