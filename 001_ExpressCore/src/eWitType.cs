/*
 * Device variants numbered one to six; the enum's default value, zero, names no member.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;  //SelectListItem

namespace Express_Core
{
    public enum eWitType
    {
        Wit = 1,
        Wit_2 = 2,
        Wit_Industrial = 3,
        WIFI_Wit = 4,
        Wit_XL = 5,
        LTE = 6
    }
}
