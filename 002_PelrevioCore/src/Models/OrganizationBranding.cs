/*
 * Carries an organization's branding settings as plain strings: logo and logo background, primary
 * and secondary values, button and link values with hover variants, email header, border, text and
 * link values, and a logo URL. It has no behavior of its own.
 */
namespace Pelrevio.Core.Models;

public class OrganizationBranding
{
    public string Logo { get; set; }
    public string Logobg { get; set; }
    public string Primary { get; set; }
    public string Secondary { get; set; }
    public string Button_Primary { get; set; }
    public string Button_Primary_Hover { get; set; }
    public string Button_Secondary { get; set; }
    public string Button_Secondary_Hover { get; set; }
    public string Link_Menu { get; set; }
    public string Link_Menu_Hover { get; set; }
    public string Link_Body { get; set; }
    public string Link_Body_Hover { get; set; }
    public string Email_Header_Color { get; set; }
    public string Email_Border_Color { get; set; }
    public string Email_Text_Color { get; set; }
    public string Email_Link_Color { get; set; }
    public string Logo_Url { get; set; }

}
