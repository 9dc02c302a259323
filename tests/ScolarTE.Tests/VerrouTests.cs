/*
 * Checks that the write lock file admits one holder at a time, that a refused attempt reports who
 * holds it, and that disposing the holder frees it for the next attempt.
 */
using ScolarTE.Services;

namespace ScolarTE.Tests;

public class VerrouTests
{
    [Fact]
    public void Un_seul_redacteur_a_la_fois()
    {
        AppSession.Initialize();
        using (var premier = WriteLock.TryAcquire(AppSession.LockFilePath, "Marie Martin"))
        {
            Assert.True(premier.IsHeld);
            using var second = WriteLock.TryAcquire(AppSession.LockFilePath, "Paul Durand");
            Assert.False(second.IsHeld);
            Assert.Equal("Marie Martin", second.HolderName);
        }
        using var suivant = WriteLock.TryAcquire(AppSession.LockFilePath, "Paul Durand");
        Assert.True(suivant.IsHeld);
    }
}
