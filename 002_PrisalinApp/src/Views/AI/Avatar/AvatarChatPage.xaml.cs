/*
 * Groups a chat mode, a tutor level and an optional callback into one immutable value.
 */
using System;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// OnReassess may be null, so callers must check it before invoking.
/// </summary>
public sealed record AvatarChatArgs(AvatarChatViewModel.Mode Mode, string TutorLevel, Action? OnReassess);
