/*
 * Plain item with a string Id, display text and description.
 */
using Microsoft.Maui.Graphics;

namespace Pelrevio.Core.Models;

public class Item
{
    public string Id { get; set; }
    public string Text { get; set; }
    public string Description { get; set; }
}
