/*
 * Enumerations that name external data subscription targets by explicit numeric codes and list the
 * states a subscription can take.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;

namespace Express_Core.Models
{
    public enum eExternalDataSubscriptionType
    {
        webhook = 0,
        watson = 1,
        aws = 2,
        google = 3,
        mqttazure = 4,
        mqttaws = 5,
        mqttgeneric = 6,
        bacnet = 7
    }
    /// <summary>
    /// Values are implicit, so Success is 0 and NoRetry is 5.
    /// </summary>
    public enum eExternalDataSubscriptionStatus
    {
        Success,
        Failed,
        Processing,
        Retry,
        New,
        NoRetry,
    }
}
