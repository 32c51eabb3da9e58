namespace GARVIDEX.TSV.DataTransferObjects
{
    /// <summary>
    /// An ADU reply is an ASCII number of up to 7 characters.
    /// </summary>
    public enum BufferSize
    {
        ADUBufferSizeInitial = 7,
    }
}
