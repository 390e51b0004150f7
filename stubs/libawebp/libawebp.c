/* Stand-in for the native libawebp that the WebP plug-in embeds: Debian's libwebp, libwebpmux and
   libwebpdemux (1.2.4) linked in by the build, plus the one export LIBAWEBP binds that they lack. */
#include <stddef.h>

/* libwebp 1.2.4 does not hand out an animation encoder's muxer: there is none to give. */
void *WebPAnimEncoderGetMuxer(void *enc)
{
    return NULL;
}
