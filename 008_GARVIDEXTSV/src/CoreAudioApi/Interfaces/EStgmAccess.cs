/*
 * Names storage access modes: read 0, write 1, read-write 2.
 */
namespace CoreAudioApi.Interfaces
{
    internal enum EStgmAccess
    {
        STGM_READ = 0,
        STGM_WRITE = 1,
        STGM_READWRITE = 2,
    }
}
