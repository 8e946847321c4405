/*
 * A title with a leading icon character and an action icon character.
 */
namespace Pelrevio.Core.Models;

public class SettingsView
{
	/// <summary>
	/// Leaves both icons as '\0' and Title null.
	/// </summary>
	public SettingsView()
	{
	}
	public SettingsView(char icon, string title, char action)
	{
		TitleIcon = icon;
		Title = title;
		ActionIcon = action;
	}
	public char TitleIcon { get; set; }
	public string Title { get; set; }
	public char ActionIcon { get; set; }
}
