/*
 * Checks that an unpaid account reads a zero points balance and that a platform model wrapped in
 * PointsGuardedProvider refuses the request. The test switches the saved key source to platform
 * mode, signs a new backend user in and clears the points cache before reading the balance. It
 * then sends one chat request through the guarded provider. The finally block signs out, clears
 * the caches and restores the key source, so later tests see the settings they started with.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Points against the backend stand-in: accounts start unpaid.</summary>
public class ShellPointsTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public ShellPointsTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task UnpaidAccount_ReadsZeroPoints_AndPlatformModelIsRefused()
    {
        var settings = ApiSettings.Load();
        // Remembered so the finally block can write back whatever key source the settings held
        // before the test.
        var keySource = settings.KeySource;
        settings.KeySource = ApiSettings.ModePlatform;
        settings.Save();
        try
        {
            _backend.AddUser("dave", "pw-dave");
            var login = await LoginClient.LoginAsync("dave", "pw-dave");
            await LoginClient.ApplyAsync(login);
            // Dropping any balance cached by an earlier test makes the read below reflect this
            // account.
            PointsService.ClearCache();

            var balance = await PointsService.GetBalanceAsync(true);
            Assert.Equal(0, balance.TotalPoints);

            // The platform model goes through PointsGuardedProvider, as App.ReapplyProvidersAsync builds it.
            var guarded = new PointsGuardedProvider(new DeepSeekProvider("", null));
            // The provider gets an empty key and a null second argument; the assertions below
            // expect the guard to refuse the request with the insufficient-points message 积分不足.
            var response = await guarded.SendAsync(new AiRequest
            {
                Messages = new List<AiMessage> { new() { Role = "user", Content = "请概括这篇论文的研究方法" } }
            });
            Assert.False(response.Success);
            Assert.Contains("积分不足", response.ErrorMessage);
        }
        finally
        {
            // Sign out as UserInfoControl.Logout_Click does, and put the key source back.
            BackendApiClient.ClearToken();
            ConfigService.ClearCache();
            PointsService.ClearCache();
            // Settings are reloaded before reverting, so only KeySource is written back over
            // whatever the file now holds.
            settings = ApiSettings.Load();
            settings.KeySource = keySource;
            settings.Save();
        }
    }
}
