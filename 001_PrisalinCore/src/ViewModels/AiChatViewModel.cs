/*
 * Runs a streamed chat with an AI model. SendAsync appends the user's message and an empty
 * assistant reply, sends the whole history, and appends each streamed token to that reply on the
 * UI thread. StopStreaming cancels the stream through the current token source, and text already
 * received stays in the reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels
{
    /// <summary>
    /// One chat bubble. Content raises change notifications so the view updates as tokens are
    /// appended.
    /// </summary>
    public sealed class AiChatMessage : ObservableObject
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public bool IsUser { get; }
        private string _content;
        public string Content { get => _content; set => SetProperty(ref _content, value); }
        public AiChatMessage(string content, bool isUser) { _content = content; IsUser = isUser; }
    }

    /// <summary>
    /// 流式对话
    /// </summary>
    public sealed partial class AiChatViewModel : PrisalinViewModel
    {
        public ObservableCollection<AiChatMessage> Messages { get; } = new();
        [ObservableProperty] private string _inputText = "";
        [ObservableProperty] private bool _isStreaming;
        [ObservableProperty] private string? _errorMessage;

        public static readonly IReadOnlyList<string> QuickPrompts = new[]
        {
            "帮我写一段自我介绍",
            "解释量子计算的基本原理",
            "用中文写一首关于春天的诗"
        };

        private CancellationTokenSource? _streamCts;

        [RelayCommand]
        private async Task SendAsync()
        {
            var text = (InputText ?? "").Trim();
            // Ignores blank input and sends nothing while a reply is still streaming.
            if (string.IsNullOrEmpty(text) || IsStreaming) return;
            InputText = "";
            ErrorMessage = null;
            Messages.Add(new AiChatMessage(text, true));
            IsStreaming = true;
            // History is built before the empty reply is added, so the request ends with the new
            // user message. For example, after one exchange it holds user, assistant, user.
            var history = Messages.Select(m => new DeepSeekChatMessage
            {
                role = m.IsUser ? "user" : "assistant",
                content = m.Content
            }).ToList();
            var reply = new AiChatMessage("", false);
            Messages.Add(reply);
            var cts = new CancellationTokenSource();
            _streamCts = cts;
            try
            {
                // Cancellation by this send's own token is treated as a user stop. Any other
                // exception, including other cancellations, replaces the reply with an error
                // message.
                await DeepSeekStreamClient.Shared.StreamChatAsync(
                    history,
                    onToken: token => PrisalinDispatcher.Post(() => reply.Content += token),
                    cancellationToken: cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // 用户主动取消，已经渲染的内容保留
            }
            catch (Exception e)
            {
                Console.WriteLine($"[AiChatViewModel] send error: {e}");
                PrisalinDispatcher.Post(() =>
                {
                    reply.Content = "抱歉，发生错误：" + e.Message;
                    ErrorMessage = e.Message;
                });
            }
            finally
            {
                PrisalinDispatcher.Post(() => IsStreaming = false);
                // Only the send that still owns _streamCts clears and disposes it, so an older
                // send that finishes late leaves a newer send's source alone.
                if (ReferenceEquals(_streamCts, cts)) { _streamCts = null; cts.Dispose(); }
            }
        }

        [RelayCommand]
        private void StopStreaming()
        {
            _streamCts?.Cancel();
            IsStreaming = false;
        }
    }
}
