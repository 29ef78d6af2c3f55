namespace Express_Core.Models
{
    /// <summary>
    /// CustomCompanyGateway is a Model Class
    /// </summary>
    public class CustomCompanyGateway
    {
        public int CustomCompanyGatewayId { get; set; }
        /// <summary>
        /// Both ids may be null. Name and Value are plain text with no validation.
        /// </summary>
        public int? CompanyId { get; set; }
        public int? GatewayTypeId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        #region Constructors
        /// <summary>
        /// Default  Constructor
        /// </summary>
        public CustomCompanyGateway()
        {
        }
        
        #endregion //constructors
    }
}
