/* Windows の kernel32 の代わり（Linux で Mono から動かすための物）。
   App.Serial が呼ぶ GetVolumeInformationW だけを持つ。ドライブの番号には、
   渡された根を持つファイルシステムの番号（statvfs の f_fsid）を使う。 */
#include <stddef.h>
#include <stdint.h>
#include <sys/statvfs.h>

int GetVolumeInformationW(const uint16_t *root, uint16_t *name, int nl, uint32_t *serial,
                          uint32_t *maxc, uint32_t *fl, uint16_t *fs, int fsl)
{
    char path[4096];
    size_t n = 0;
    struct statvfs st;
    /* UTF-16 の根を UTF-8 に直す */
    for (; root && *root && n + 4 < sizeof path; root++) {
        uint16_t c = *root;
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    if (n == 0 || statvfs(path, &st) != 0) return 0;
    if (serial) *serial = (uint32_t)(st.f_fsid ^ (st.f_fsid >> 32));
    if (maxc) *maxc = (uint32_t)st.f_namemax;
    if (fl) *fl = 0;
    if (name && nl > 0) name[0] = 0;
    if (fs && fsl > 0) fs[0] = 0;
    return 1;
}
