namespace Mimerex.ImportAD
{
    /// <summary>
    /// Directory error codes, as DirectoryServicesCOMException.ExtendedError gives them.
    /// </summary>
    enum ExtendedError
    {
        ERROR_DS_CANT_FIND_EXPECTED_NC = 8420
    }
}
