namespace Express_Core.Models
{
    /// <summary>
    /// Activation is a Model Class
    /// </summary>
    public class Activation
    {
        /// <summary>
        /// All three fields are free text with no validation, and any of them may be null.
        /// </summary>
        public string ActivationKey { get; set; }
        public string Message { get; set; }
        public string ManualActivation { get; set; }

        #region Constructors
        /// <summary>
        /// Default  Constructor
        /// </summary>
        public Activation()
        {
        }

        #endregion //constructors
    }
}
