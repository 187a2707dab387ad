using System.Windows.Forms;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class SessionTests
{
    // Subscription answers not active: the started session is Locked, its timer ticks without enforcing anything
    // (every enforcement tells Changed) and it can not be paused.
    [Fact]
    public void StaysLockedAndEnforcesNothingWithoutASubscription()
    {
        ProfileStore.Save(new ProfileFile
        {
            Selected = "Werk",
            Profiles = [new ProfileSettings { Name = "Werk", Urls = ["facebook.com"], Schedule = new ScheduleSettings { Mode = "DailyLimit", MaxMinutesPerDay = 0 } }],
        });
        ProfileStore.RememberStopped(stopped: true);
        var session = Session.Instance;
        var changes = 0;
        EventHandler changed = (_, _) => changes++;
        session.Changed += changed;
        // Counted from here: another test may have paused today already.
        var pauses = DailyPauses.Instance.Count;
        try
        {
            session.Start();
            for (var until = DateTime.Now.AddSeconds(1.5); DateTime.Now < until; Thread.Sleep(50)) Application.DoEvents();
            session.Pause();

            Assert.Equal(SessionState.Locked, session.State);
            Assert.Equal("Werk", session.ProfileName);
            Assert.False(session.IsBlocking || session.IsPaused || session.TracksDailyLimit);
            Assert.Equal(0, changes);
            Assert.Equal(pauses, DailyPauses.Instance.Count);
            Assert.False(ProfileStore.IsStopped);
        }
        finally
        {
            session.Changed -= changed;
        }
    }
}
