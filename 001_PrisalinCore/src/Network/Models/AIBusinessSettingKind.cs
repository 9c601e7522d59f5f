/*
 * Two fixed lowercase string values, schedule and biz, grouped as setting kinds.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public static class AIBusinessSettingKind
{
    public const string Schedule = "schedule";
    public const string Biz = "biz";
}
