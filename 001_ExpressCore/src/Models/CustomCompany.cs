namespace Express_Core.Models
{
    /// <summary>
    /// CustomCompany is a Model Class
    /// </summary>
    public class CustomCompany
    {
        /// <summary>
        /// CompanyId is always present. CompanyName may be null.
        /// </summary>
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }

        #region Constructors
        /// <summary>
        /// Default  Constructor
        /// </summary>
        public CustomCompany()
        {
        }    
        #endregion //constructors
    }
}
