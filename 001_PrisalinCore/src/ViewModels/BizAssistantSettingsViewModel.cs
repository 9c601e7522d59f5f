/*
 * Backs the business-assistant settings page. LoadAsync fetches the stored "biz" configuration and
 * maps it onto observable fields, and SaveAsync turns those fields back into a configuration and
 * sends it. Every change to a bound property is posted through PrisalinDispatcher, while the
 * network calls run on the caller's context. Metrics travel as a list of names that maps to five
 * boolean flags, and the advice frequency travels as a name that maps to an index into Freqs.
 * State and LoadError report loading; Saving, SaveError and SavedToast report saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels
{
    /// <summary>
    /// 我的生意顾问设置页 ViewModel。
    /// </summary>
    public sealed partial class BizAssistantSettingsViewModel : PrisalinViewModel
    {
        /// <summary>
        /// Moves to Loading at the start of LoadAsync and ends at Loaded or Failed.
        /// </summary>
        [ObservableProperty]
        private AISettingsLoadState _state;

        [ObservableProperty]
        private string _loadError;

        [ObservableProperty]
        private string _industry = "";

        /// <summary>
        /// Revenue starts selected; a loaded metrics list replaces all five flags.
        /// </summary>
        [ObservableProperty]
        private bool _metricRevenue = true;

        [ObservableProperty]
        private bool _metricTraffic;

        [ObservableProperty]
        private bool _metricRepurchase;

        [ObservableProperty]
        private bool _metricCost;

        [ObservableProperty]
        private bool _metricSatisfaction;

        /// <summary>0日报/1周报/2手动</summary>
        [ObservableProperty]
        private int _adviceFrequencyIndex = 1;

        [ObservableProperty]
        private string _dataSource = "";

        [ObservableProperty]
        private bool _saving;

        [ObservableProperty]
        private string _saveError;

        [ObservableProperty]
        private bool _savedToast;

        /// <summary>
        /// Fixed order used when saving, so the sent list never depends on which box was ticked
        /// first.
        /// </summary>
        public static readonly string[] AllMetrics = { "revenue", "traffic", "repurchase", "cost", "satisfaction" };
        /// <summary>
        /// Positions match AdviceFrequencyIndex: 0 daily, 1 weekly, 2 manual.
        /// </summary>
        private static readonly string[] Freqs = { "daily", "weekly", "manual" };

        public async Task LoadAsync()
        {
            PrisalinDispatcher.Post(() =>
            {
                State = AISettingsLoadState.Loading;
                LoadError = null;
            });
            try
            {
                var result = await AiAssistantApi.FetchAIBusinessSettingAsync<BizAssistantConfig>(ApiClient.Shared, "biz");
                PrisalinDispatcher.Post(() =>
                {
                    if (result != null)
                    {
                        // Fields the server leaves null keep their current value rather than being
                        // cleared.
                        if (result.industry != null)
                        {
                            Industry = result.industry;
                        }

                        if (result.metrics != null)
                        {
                            // Each flag becomes true exactly when its name appears; unknown names
                            // are ignored.
                            var set = new HashSet<string>(result.metrics);
                            MetricRevenue = set.Contains("revenue");
                            MetricTraffic = set.Contains("traffic");
                            MetricRepurchase = set.Contains("repurchase");
                            MetricCost = set.Contains("cost");
                            MetricSatisfaction = set.Contains("satisfaction");
                        }

                        // An unknown or null frequency makes IndexOf return -1, which Max turns
                        // into 0. So "monthly" shows as daily, while "weekly" gives 1.
                        AdviceFrequencyIndex = Math.Max(0, Array.IndexOf(Freqs, result.adviceFrequency));
                        if (result.dataSource != null)
                        {
                            DataSource = result.dataSource;
                        }
                    }

                    // A null result still counts as Loaded, leaving the fields as they were.
                    State = AISettingsLoadState.Loaded;
                });
            }
            catch (Exception e)
            {
                Console.WriteLine($"[BizSettings] load error: {e}");
                PrisalinDispatcher.Post(() =>
                {
                    LoadError = e.Message;
                    State = AISettingsLoadState.Failed;
                });
            }
        }

        public async Task SaveAsync()
        {
            PrisalinDispatcher.Post(() =>
            {
                Saving = true;
                SaveError = null;
            });
            // The flags are read directly here, not through the dispatcher.
            var chosen = new HashSet<string>();
            if (MetricRevenue)
            {
                chosen.Add("revenue");
            }

            if (MetricTraffic)
            {
                chosen.Add("traffic");
            }

            if (MetricRepurchase)
            {
                chosen.Add("repurchase");
            }

            if (MetricCost)
            {
                chosen.Add("cost");
            }

            if (MetricSatisfaction)
            {
                chosen.Add("satisfaction");
            }

            // For example, with traffic and revenue ticked this gives [revenue, traffic].
            var metrics = AllMetrics.Where(chosen.Contains).ToList();
            // An out-of-range index is clamped, so 5 sends manual and -1 sends daily; text fields
            // are trimmed.
            var config = new BizAssistantConfig
            {
                industry = Industry.Trim(),
                metrics = metrics,
                adviceFrequency = Freqs[Math.Clamp(AdviceFrequencyIndex, 0, Freqs.Length - 1)],
                dataSource = DataSource.Trim(),
            };
            try
            {
                await AiAssistantApi.SaveAIBusinessSettingAsync(ApiClient.Shared, "biz", config);
                PrisalinDispatcher.Post(() =>
                {
                    Saving = false;
                    // SavedToast is only ever set true here; nothing in this class clears it.
                    SavedToast = true;
                });
            }
            catch (Exception e)
            {
                Console.WriteLine($"[BizSettings] save error: {e}");
                PrisalinDispatcher.Post(() =>
                {
                    // Saving is cleared on both paths, so the page never stays in a saving state.
                    Saving = false;
                    SaveError = e.Message;
                });
            }
        }
    }
}
