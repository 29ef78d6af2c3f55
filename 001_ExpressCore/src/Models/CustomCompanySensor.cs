/*
 * Data holder for one named string value tied to a company and an application, with a
 * parameterless constructor that sets nothing.
 */
using System;

namespace Express_Core.Models
{
    /// <summary>
    /// CustomCompanySensor is a Model Class
    /// </summary>
    public class CustomCompanySensor
    {
        public int CustomCompanySensorId { get; set; }
        /// <summary>
        /// CompanyId and ApplicationId are nullable, so a row may lack either.
        /// </summary>
        public int? CompanyId { get; set; }
        public int? ApplicationId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        #region Constructors
        /// <summary>
        /// Default  Constructor
        /// </summary>
        public CustomCompanySensor()
        {
        }    
        #endregion //constructors
    }
}
