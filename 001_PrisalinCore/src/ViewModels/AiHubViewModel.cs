/*
 * Backs the AI assistant hub. It fetches the assistant list, passes the whole list to
 * AiAssistantRegistry, shows every entry except kind "prisalin", and enables one assistant on
 * request. The network calls run on the caller's context, but each change to bound state goes
 * through PrisalinDispatcher.Post. LoadAsync fetches again on every call. EnableAsync reports
 * success as a bool and swaps the matching entry for an enabled copy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Ai;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>AI 助手大厅 VM：拉厂商列表 + 一键开通态（仅大厅用）。</summary>
public sealed partial class AiHubViewModel : PrisalinViewModel
{
    public ObservableCollection<AIAssistant> Assistants { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadFailed;
    [ObservableProperty] private bool _enabling;
    [ObservableProperty] private string? _enableError;

    public AiHubViewModel()
    {
    }

    /// <summary>拉取 + ingest + 隐藏 prisalin 类助手；每次进界面都重拉（保 enabled 态新鲜）。写前先 clear。</summary>
    public async Task LoadAsync()
    {
        // This is captured before anything is posted. An empty list means a first load, and only a
        // first load shows the spinner or sets LoadFailed. A later failed refresh keeps the old
        // list on screen silently.
        bool firstLoad = Assistants.Count == 0;
        PrisalinDispatcher.Post(() =>
        {
            if (firstLoad) IsLoading = true;
            LoadFailed = false;
        });
        try
        {
            List<AIAssistant> fetched = await AiAssistantApi.FetchAIAssistantsAsync(ApiClient.Shared);
            // The registry gets the full fetched list, including the prisalin-kind entries that
            // are hidden from this page below.
            AiAssistantRegistry.Ingest(fetched);
            // prisalin 类助手在这一页隐藏。
            List<AIAssistant> filtered = fetched.Where(a => a.kind != "prisalin").ToList();
            PrisalinDispatcher.Post(() =>
            {
                Assistants.Clear();
                foreach (var a in filtered) Assistants.Add(a);
                IsLoading = false;
            });
        }
        catch (Exception e)
        {
            Console.WriteLine($"[AiHubViewModel] load assistants error: {e}");
            PrisalinDispatcher.Post(() =>
            {
                IsLoading = false;
                if (firstLoad) LoadFailed = true;   // 首屏失败的哨兵；异常不清旧列表（留着继续显示）
            });
        }
    }

    /// <summary>一键开通：返回 true=成功（列表内该项翻为 enabled）/ false=失败。</summary>
    public async Task<bool> EnableAsync(AIAssistant assistant)
    {
        PrisalinDispatcher.Post(() => { Enabling = true; EnableError = null; });
        try
        {
            await AiAssistantApi.EnableAIAssistantAsync(ApiClient.Shared, assistant.kind);
            PrisalinDispatcher.Post(() =>
            {
                for (int j = 0; j < Assistants.Count; j++)
                {
                    if (Assistants[j].kind == assistant.kind)
                    {
                        // The entry is replaced with a new object rather than changed in place, so
                        // the collection raises a replace notification. Only kind, userId, name
                        // and avatar are carried over; any other member takes its default.
                        Assistants[j] = new AIAssistant
                        {
                            kind = assistant.kind, userId = assistant.userId,
                            name = assistant.name, avatar = assistant.avatar, enabled = true,
                        };
                        // Only the first entry with that kind is updated.
                        break;
                    }
                }
                Enabling = false;
            });
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[AiHubViewModel] enable {assistant.kind} error: {e}");
            // On failure the list is left untouched and only the error text is set for display.
            PrisalinDispatcher.Post(() => { Enabling = false; EnableError = "开通失败，请稍后重试"; });
            return false;
        }
    }
}
