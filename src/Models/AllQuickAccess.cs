/*
 * Holds the quick access entries in an observable list that LoadItemsAsync refills: rows are read
 * on a pool thread, then the list is cleared and refilled after the await.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MelnoRa.Services;

namespace MelnoRa.Models;

/// <summary>
/// 快速访问的全部文件夹。
/// </summary>
public class AllQuickAccess
{
    public ObservableCollection<QuickAccessItem> Items { get; } = new();

    /// <summary>
    /// 按排序加载（数据库读取在后台线程）。
    /// </summary>
    public async Task LoadItemsAsync()
    {
        var items = await Task.Run(DatabaseService.GetAllQuickAccessItems);
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
    }
}
