/*
 * Checks local storage and pure text and format helpers. The stores are reopened from the same
 * file to prove that values persist, and the helpers are fed fixed inputs with expected outputs.
 */
using Prisalin.Core.Ai;
using Prisalin.Core.Data;
using Prisalin.Core.Data.Security;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.Core.Tests;

public class StoreRulesTests
{
    [Fact]
    public void SecureStore_encrypts_on_disk_and_reads_back_after_reload()
    {
        // Each store test uses its own unique file under TestEnv.Root, so runs never share state.
        var path = Path.Combine(TestEnv.Root, "secure-" + Guid.NewGuid().ToString("N") + ".json");
        var store = new DpapiSecureStore(path);
        store.Set("auth.access_token", "tok-123");
        // The token must not appear in plain text on disk, yet a new instance on the same path
        // must read it back.
        Assert.DoesNotContain("tok-123", File.ReadAllText(path));

        var again = new DpapiSecureStore(path);
        Assert.Equal("tok-123", again.Get("auth.access_token"));
        again.Remove("auth.access_token");
        // A third instance confirms that the removal was written to the file.
        Assert.Null(new DpapiSecureStore(path).Get("auth.access_token"));
    }

    [Fact]
    public void SettingsStore_keeps_kinds_apart_and_survives_a_damaged_file()
    {
        var path = Path.Combine(TestEnv.Root, "settings-" + Guid.NewGuid().ToString("N") + ".json");
        var s = new JsonFileSettingsStore(path);
        s.SetLong("n", 42);
        s.SetBool("b", true);
        // Values are kept by kind: a long is not readable as a string, and a bool read as a long
        // gives back the default, 7.
        Assert.Null(s.GetString("n"));
        Assert.Equal(7, s.GetLong("b", 7));
        Assert.Equal(42, new JsonFileSettingsStore(path).GetLong("n"));

        // After the file is corrupted, a new store falls back to the default, 5, instead of
        // failing.
        File.WriteAllText(path, "{not json");
        Assert.Equal(5, new JsonFileSettingsStore(path).GetLong("n", 5));
    }

    [Fact]
    public void TokenStore_is_logged_in_only_while_the_refresh_token_lives()
    {
        // TestEnv.Root is read only for its getter's effect before TokenStore.Shared is used.
        _ = TestEnv.Root;
        var tokens = TokenStore.Shared;
        // The access token is already expired (-10) but the refresh token still has 3600 seconds
        // left, so the user counts as logged in.
        tokens.Save(new LoginResponse { accessToken = "a", refreshToken = "r", accessTokenExpiresIn = -10, refreshTokenExpiresIn = 3600, id = 7 });
        Assert.True(tokens.IsLoggedIn());
        Assert.Equal(7, tokens.UserId());

        // An expired refresh token ends the login. The user id saved earlier, 7, stays until
        // Clear.
        tokens.Save(new LoginResponse { accessToken = "a", refreshToken = "r", refreshTokenExpiresIn = -1 });
        Assert.False(tokens.IsLoggedIn());
        Assert.Equal(7, tokens.UserId());

        tokens.Clear();
        Assert.Null(tokens.UserId());
    }
}

public class TextRulesTests
{
    [Fact]
    public void SentenceSplitter_breaks_on_terminators_and_a_low_first_comma_threshold()
    {
        var sp = new SentenceSplitter();
        // The first clause breaks at its comma, the second at 。, and the unterminated tail is held
        // back until Flush.
        var parts = sp.Feed("你好呀朋友，今天天气很好。然后呢");
        Assert.Equal(new[] { "你好呀朋友，", "今天天气很好。" }, parts);
        Assert.Equal("然后呢", sp.Flush());
        // After the first clause a comma needs 18 characters.
        Assert.Equal(new[] { "一二三四五六。" }, new SentenceSplitter().Feed("一二三四五六。短句，短句，"));
    }

    [Fact]
    public void EmotionTagFilter_strips_tags_split_across_tokens_and_keeps_other_markup()
    {
        var f = new EmotionTagFilter();
        var a = f.Feed("<emo:ha");
        // The tag split across two feeds still yields "happy" and no text from the first feed.
        // Other markup such as <b> passes through, and any held tail comes out on Flush.
        var b = f.Feed("ppy>Hi <b>there");
        Assert.Equal("", a.Text);
        Assert.Equal(new[] { "happy" }, b.Emotions);
        Assert.Equal("Hi <b>there", b.Text + f.Flush());
    }

    [Fact]
    public void ContactGrouping_sorts_letters_and_puts_the_rest_under_hash()
    {
        FriendRecord F(string n) => new() { nickName = n };
        // Upper and lower case share one letter, and the Chinese name and the empty name fall
        // under #, which is listed after the letters.
        var sections = ContactGrouping.GroupFriendsByLetter(new[] { F("bob"), F("张三"), F("Amy"), F("ann"), F("") });
        Assert.Equal(new[] { "A", "B", "#" }, sections.Select(s => s.Letter));
    }

    [Fact]
    public void PlazaTimeFormat_uses_relative_words_then_dates()
    {
        var now = new DateTime(2026, 1, 3, 12, 0, 0, DateTimeKind.Local);
        long Ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();
        // A zero timestamp gives an empty string. 150 seconds ago shows as 2 minutes, and nine
        // days ago shows as a date instead of a relative word.
        Assert.Equal("", PlazaTimeFormat.FormatRelative(0, now));
        Assert.Equal("2分钟前", PlazaTimeFormat.FormatRelative(Ms(now.AddSeconds(-150)), now));
        Assert.Equal("2025-12-25", PlazaTimeFormat.FormatRelative(Ms(now.AddDays(-9)), now));
    }

    [Fact]
    public void Message_type_rules_keep_call_signals_apart_from_chat_messages()
    {
        // 100 and 212 count as call signals, but 110 and GroupSystem do not.
        Assert.True(RtcSignalType.IsRtcSignal(100));
        Assert.True(RtcSignalType.IsRtcSignal(212));
        Assert.False(RtcSignalType.IsRtcSignal(110));
        Assert.False(RtcSignalType.IsRtcSignal(MessageType.GroupSystem));
    }
}
