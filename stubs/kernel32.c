/* Stand-in for kernel32.dll's GetVolumeInformationW on Linux, where the library runs under Mono.
 * The serial number it answers is the file-system id of / (the low 32 bits of statvfs's f_fsid).
 * The drive letter is not looked at, because Linux has one root. */
#include <stdint.h>
#include <sys/statvfs.h>

int GetVolumeInformationW(const uint16_t *rootPathName, uint16_t *volumeNameBuffer, uint32_t volumeNameSize,
                          uint32_t *volumeSerialNumber, uint32_t *maximumComponentLength, uint32_t *fileSystemFlags,
                          uint16_t *fileSystemNameBuffer, uint32_t fileSystemNameSize)
{
    struct statvfs st;
    /* errno is left as statvfs set it, so the caller's last error says why. */
    if (statvfs("/", &st) != 0)
        return 0;
    if (volumeSerialNumber)
        *volumeSerialNumber = (uint32_t)st.f_fsid;
    if (maximumComponentLength)
        *maximumComponentLength = (uint32_t)st.f_namemax;
    if (fileSystemFlags)
        *fileSystemFlags = 0;
    return 1;
}
