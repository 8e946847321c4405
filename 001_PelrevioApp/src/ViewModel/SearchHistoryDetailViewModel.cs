/*
 * Plain data holder for one search history entry: the object ID, type, name, icon and search time.
 */
namespace Pelrevio.App.ViewModel
{
  public class SearchHistoryDetailViewModel
  {
    public long ObjectId { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public DateTimeOffset SearchDetailDate { get; set; }
  }
}
