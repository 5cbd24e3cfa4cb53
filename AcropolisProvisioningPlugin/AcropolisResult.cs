namespace AcropolisProvisioningPlugin
{
    /// <summary>
    /// Class representing Acropolis method result mapping to the one available in ICitrixMachineCreation
    /// </summary>
    public class AcropolisResult
    {
        /// <summary>
        /// Leaves Success false and ErrorCode and ErrorMessage null.
        /// </summary>
        public AcropolisResult()
        {
        }

        /// <summary>
        /// ErrorCode stays null with this overload.
        /// </summary>
        public AcropolisResult(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }

        public AcropolisResult(bool success, string errorCode, string errorMessage)
        {
            Success = success;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Public mutable fields, so callers may change a result after it is built.
        /// </summary>
        public bool Success;
        public string ErrorCode;
        public string ErrorMessage;
    }
}
