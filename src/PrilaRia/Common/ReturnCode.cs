namespace PrilaRia.Common
{
    /// <summary>
    /// Return codes of the operation responses (OperationResponse.ReturnCode).
    /// </summary>
    public enum ReturnCode : short
    {
        Ok = 0
    }
}
