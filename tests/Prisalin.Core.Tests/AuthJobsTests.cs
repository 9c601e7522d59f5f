/*
 * Drives sign-up, sign-in, the slider captcha, token refresh and sign-out through the register and
 * login view models, against the server that TestEnv hosts. AuthService.Shared, TokenStore.Shared
 * and ApiClient.Shared are process-wide, so login state carries over from test to test. For that
 * reason each test either signs out first or signs in a freshly made user before it asserts
 * anything. Server-side facts are read straight from TestEnv.Server, under its Gate lock where the
 * test reads shared collections.
 */
using Microsoft.Data.Sqlite;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.Core.Tests;

/// <summary>Sign-up, sign-in, captcha, session and sign-out, through the view models the login pages use.</summary>
public class AuthJobsTests
{
    [Fact]
    public async Task Create_an_account_with_the_register_form()
    {
        // Reads TestEnv.Server only for its getter's side effect, before any request from this
        // test goes out.
        _ = TestEnv.Server;
        // Another test may have left the shared AuthService signed in, and registration is checked
        // here from a signed-out start.
        if (AuthService.Shared.IsLoggedIn()) await TestEnv.SignOutAsync();
        // A three-character password fails the length rule that "abcde" passes below, and "abd"
        // differs from it, so both errors are set and Submit is disabled.
        var vm = new RegisterViewModel { UserName = TestEnv.NewName("reg"), Password = "abc", ConfirmPassword = "abd" };
        Assert.NotNull(vm.PasswordLengthError);
        Assert.NotNull(vm.PasswordMatchError);
        Assert.False(vm.SubmitCommand.CanExecute(null));

        vm.Password = "abcde";
        vm.ConfirmPassword = "abcde";
        Assert.Null(vm.PasswordMatchError);
        await vm.SubmitCommand.ExecuteAsync(null);

        // ErrorMessage is passed as the assertion's user message, so a failed registration shows
        // the server's reason.
        Assert.True(vm.RegisteredIn, vm.ErrorMessage);
        Assert.True(AuthService.Shared.IsLoggedIn());
        // FetchSelfAsync runs on whatever session registration left behind, so a matching name
        // proves that registering also signed the user in.
        var self = await ApiClient.Shared.FetchSelfAsync();
        Assert.Equal(vm.UserName, self!.userName);
    }

    [Fact]
    public async Task Sign_in_reports_wrong_password_and_unknown_user_and_remembers_the_password()
    {
        var name = await TestEnv.SignInNewUserAsync("login");
        await TestEnv.SignOutAsync();
        // The value the helper returned is the key for FindUser, which gives back the user name
        // that the form needs.
        var userName = TestEnv.Server.FindUser(name)!.userName;

        var vm = new LoginViewModel { UserName = userName, Password = "wrong-one" };
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(LoginViewModel.CodePasswordIncorrect, vm.LastErrorCode);
        Assert.False(vm.LoggedIn);

        // A freshly generated name belongs to no account, so the same view model now gets the
        // user-not-found code instead of the wrong-password one.
        vm.UserName = TestEnv.NewName("nobody");
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(LoginViewModel.CodeUserNotFound, vm.LastErrorCode);

        vm.UserName = userName;
        vm.Password = "secret123";
        // With RememberPassword on, a successful sign-in stores both fields, and the next
        // LoginViewModel reads them back when it is constructed.
        vm.RememberPassword = true;
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(vm.LoggedIn, vm.ErrorMessage);

        // The next start pre-fills both fields.
        var next = new LoginViewModel();
        Assert.Equal(userName, next.UserName);
        Assert.Equal("secret123", next.Password);
    }

    [Fact]
    public async Task Sign_in_asks_for_the_slider_captcha_and_passes_with_its_token()
    {
        var id = await TestEnv.SignInNewUserAsync("cap");
        await TestEnv.SignOutAsync();
        var vm = new LoginViewModel { UserName = TestEnv.Server.FindUser(id)!.userName, Password = "bad" };
        // Keeps submitting the wrong password, stopping as soon as NeedCaptcha is set; the
        // assertion below requires that to happen within five tries.
        for (int i = 0; i < 5 && !vm.NeedCaptcha; i++) await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(vm.NeedCaptcha);

        // As SliderCaptchaView does: fetch a puzzle, drag to the gap, send the track.
        var puzzle = await ApiClient.Shared.PostQueryAsync<SliderCaptchaVO>("captcha/slider/generate", Array.Empty<(string, string)>());
        int gapX;
        // The gap position is read from the server's own record for this puzzle id, under Gate
        // because requests touch that dictionary on other threads.
        lock (TestEnv.Server.Gate) gapX = TestEnv.Server.SliderGaps[puzzle.id];
        var miss = await ApiClient.Shared.PostAsync<SliderCaptchaCheckRequest, SliderCaptchaCheckResponse>("captcha/slider/check",
            new SliderCaptchaCheckRequest { id = puzzle.id, track = Track(gapX + 40) });
        Assert.False(miss.success);

        puzzle = await ApiClient.Shared.PostQueryAsync<SliderCaptchaVO>("captcha/slider/generate", Array.Empty<(string, string)>());
        lock (TestEnv.Server.Gate) gapX = TestEnv.Server.SliderGaps[puzzle.id];
        var hit = await ApiClient.Shared.PostAsync<SliderCaptchaCheckRequest, SliderCaptchaCheckResponse>("captcha/slider/check",
            new SliderCaptchaCheckRequest { id = puzzle.id, track = Track(gapX) });
        Assert.True(hit.success);

        // The user types the right password; the server still wants the captcha first.
        vm.ConsumeNeedCaptcha();
        vm.Password = "secret123";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(vm.NeedCaptcha);
        Assert.False(vm.LoggedIn);
        // The token from the successful slider check goes with the retried sign-in, and only then
        // does the sign-in succeed.
        await vm.RetryLoginWithCaptchaAsync(hit.token);
        Assert.True(vm.LoggedIn, vm.ErrorMessage);
    }

    /// <summary>
    /// Builds a ten-point drag from x = 0 to endX in equal steps, spaced 90 ms apart. For example,
    /// endX = 90 gives x = 0, 10, …, 90 at t = 0 … 810, with left and the image sizes fixed.
    /// </summary>
    private static SliderCaptchaTrack Track(int endX) => new()
    {
        bgImageWidth = 320, bgImageHeight = 160, templateImageWidth = 50, templateImageHeight = 160,
        startTime = 1, stopTime = 900, left = endX,
        trackList = Enumerable.Range(0, 10).Select(i => new SliderCaptchaTrack.TrackPoint { x = endX * i / 9f, y = 0, t = i * 90 }).ToList(),
    };

    [Fact]
    public async Task A_valid_session_stays_and_an_expired_access_token_is_refreshed_once()
    {
        await TestEnv.SignInNewUserAsync("sess");
        Assert.True(AuthService.Shared.IsLoggedIn());
        var oldToken = TokenStore.Shared.AccessToken();
        // Makes the server reject the current access token, so the next request has to go through
        // the refresh path.
        TestEnv.Server.ExpireAccessToken(oldToken);

        var self = await ApiClient.Shared.FetchSelfAsync();

        // Same user, new token: the request succeeded after TokenStore swapped in a refreshed
        // access token.
        Assert.Equal(TokenStore.Shared.UserId(), self!.id);
        Assert.NotEqual(oldToken, TokenStore.Shared.AccessToken());
    }

    [Fact]
    public async Task Sign_out_then_another_account_gets_its_own_tables()
    {
        var first = await TestEnv.SignInNewUserAsync("one");
        // Uses the first account's local store before signing out, so the second account's tables
        // are checked after a real switch.
        await ChatRepository.Shared.LoadSessionsAsync(first);
        await TestEnv.SignOutAsync();
        Assert.False(AuthService.Shared.IsLoggedIn());
        Assert.Null(SessionStorage.CurrentUserId);

        var second = await TestEnv.SignInNewUserAsync("two");
        Assert.Equal(second, SessionStorage.CurrentUserId);
        // After the switch the shared database opens the second user's file (its path contains
        // that id), and chat_session already exists there.
        using var conn = AppDatabase.Shared.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'chat_session'";
        Assert.Equal(1L, (long)cmd.ExecuteScalar()!);
        Assert.Contains(second.ToString(), conn.DataSource);
    }
}
