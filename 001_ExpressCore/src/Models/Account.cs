/*
 * Plain data holder for one account record: settable properties and a parameterless constructor
 * that assigns nothing, with no logic of its own.
 */
using System;

namespace Express_Core.Models
{
    /// <summary>
    /// Account is a Model Class
    /// </summary>
    public class Account
    {
        /// <summary>
        /// AccountId is the only non-nullable value type here, so a new instance starts with 0 in
        /// it and null in every other property.
        /// </summary>
        public int AccountId { get; set; }
        public string AccountNumber { get; set; }
        public string CompanyName { get; set; }
        public int? PrimaryContactId { get; set; }
        public int? TimeZoneId { get; set; }
        public bool? IsReseller { get; set; }
        public long? IsAdvertiser { get; set; }
        public bool? IsPremium { get; set; }
        public long? RetailAccountId { get; set; }
        /// <summary>
        /// PremiumValidUntil is independent of IsPremium in this class, and nothing here keeps the
        /// two consistent.
        /// </summary>
        public DateTime? PremiumValidUntil { get; set; }
        public DateTime? CreateDate { get; set; }
        public long? IndustryTypeId { get; set; }
        public long? BusinessTypeId { get; set; }
        public string PurchaseLocation { get; set; }
        public string Eulaversion { get; set; }
        public DateTime? Euladate { get; set; }
        public string CustomField01 { get; set; }
        public string CustomField02 { get; set; }
        public string CustomField03 { get; set; }
        public string CustomField04 { get; set; }
        public string CustomField05 { get; set; }
        /// <summary>
        /// PasswordLifeTime and MaxFailedLogins have no range check or default in this class, so
        /// they can hold null or any int, including zero or a negative number.
        /// </summary>
        public int? PasswordLifeTime { get; set; }
        public int? MaxFailedLogins { get; set; }
        public int? LanguageId { get; set; }
        public int? ExternalDatasubscriptionId { get; set; }
        public string AccountIdtree { get; set; }

        #region Constructors
        /// <summary>
        /// Default  Constructor
        /// </summary>
        public Account()
        {
        }    
        #endregion //constructors
    }
}
