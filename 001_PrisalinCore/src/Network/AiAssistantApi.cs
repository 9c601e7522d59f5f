/*
 * Extension methods on ApiClient for AI assistants: listing and enabling them, reading and saving
 * per-kind business settings with a caller-chosen config type, listing and cancelling upcoming
 * schedule events, and reporting the machine's time zone. Most methods are a single ApiClient
 * call. UpdateTimezoneAsync converts the local zone id to IANA form and swallows its own failures.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class AiAssistantApi
{
    public static Task<List<AIAssistant>> FetchAIAssistantsAsync(this ApiClient api)
    {
        return api.GetAsync<List<AIAssistant>>("ai/assistants");
    }

    public static Task<EmptyValue> EnableAIAssistantAsync(this ApiClient api, string kind)
    {
        // The action is carried entirely in the path, so an empty query list is passed.
        return api.PostQueryAsync<EmptyValue>($"ai/assistants/{kind}/enable", []);
    }

    public static async Task<TConfig?> FetchAIBusinessSettingAsync<TConfig>(this ApiClient api, string kind)
    {
        // Callers get only the config field of the settings wrapper; TConfig decides how that
        // field is deserialized.
        var data = await api.GetAsync<AIBusinessSettingVO<TConfig>>($"ai/setting/{kind}");
        return data.config;
    }

    public static Task<EmptyValue> SaveAIBusinessSettingAsync<TConfig>(this ApiClient api, string kind, TConfig? config)
    {
        var payload = new AIBusinessSettingPayload<TConfig?>
        {
            kind = kind,
            config = config
        };
        return api.PostAsync<AIBusinessSettingPayload<TConfig?>, EmptyValue>("ai/setting/save", payload);
    }

    public static Task<List<ScheduleEventDto>> FetchScheduleUpcomingAsync(this ApiClient api)
    {
        return api.GetAsync<List<ScheduleEventDto>>("ai/schedule/upcoming");
    }

    public static Task<EmptyValue> CancelScheduleEventAsync(this ApiClient api, long id)
    {
        return api.PostQueryAsync<EmptyValue>($"ai/schedule/{id}/cancel", []);
    }

    public static async Task UpdateTimezoneAsync(this ApiClient api)
    {
        try
        {
            var windowsTzId = TimeZoneInfo.Local.Id;
            var ianaTzId = windowsTzId;
            // On Windows the local id is a Windows id, such as "China Standard Time", which
            // converts to "Asia/Shanghai". When conversion fails, the id is kept unchanged.
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(windowsTzId, out var converted) && !string.IsNullOrEmpty(converted))
            {
                ianaTzId = converted;
            }
            // IANA ids contain '/', so escaping turns "Asia/Shanghai" into "Asia%2FShanghai" for
            // the query string.
            var safe = Uri.EscapeDataString(ianaTzId);
            await api.PutAsync<EmptyValue>($"user/timezone?timezone={safe}");
        }
        catch (Exception ex)
        {
            // Errors are only logged, so callers never see a failed timezone update.
            Console.WriteLine($"[AI] updateTimezone error: {ex}");
        }
    }
}
