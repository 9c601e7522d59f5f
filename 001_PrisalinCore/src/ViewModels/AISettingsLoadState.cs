/*
 * Three load states. Loading has value 0, so it is the enum's default.
 */
namespace Prisalin.Core.ViewModels;

/// <summary>AI 设置的加载状态。</summary>
public enum AISettingsLoadState
{
    Loading,
    Loaded,
    Failed,
}
