/*
 * Two profile kinds numbered from one, so the default zero matches neither member.
 */
using BaCSharp;
using Newtonsoft.Json.Linq;

namespace Express_Core
{
    public enum eApplicationProfileType
    {
        Interval = 1,
        Trigger = 2
    }
}
