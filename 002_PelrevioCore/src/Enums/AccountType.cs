/*
 * Account kinds with Description attributes for display text, and fixed values from 0 to 2.
 */
using System.ComponentModel;

namespace Pelrevio.Core.Enums;

public enum AccountType
{
    [Description("Local account")]
    Local = 0,
    [Description("Pelrevio Account")]
    Pelrevio = 1,
    [Description("N-able SSO")]
    Branovik = 2
}
