/*
 * Holds the launcher programs in an observable list that LoadItemsAsync refills: rows are read on
 * a pool thread, then the list is cleared and refilled after the await.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MelnoRa.Services;

namespace MelnoRa.Models;

/// <summary>
/// 应用启动器的全部程序。
/// </summary>
public class AllAppLauncher
{
    public ObservableCollection<AppLauncherItem> Items { get; } = new();

    /// <summary>
    /// 按排序加载（数据库读取在后台线程）。
    /// </summary>
    public async Task LoadItemsAsync()
    {
        var items = await Task.Run(DatabaseService.GetAllAppLauncherItems);
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
    }
}
