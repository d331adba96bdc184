/*
 * Checks how encoder detents become CNC12 events. In step mode the X wheel pulses the selected
 * axis's jog event, and in continuous mode it holds one. The Y and Z wheels pulse the feed and
 * spindle override events.
 */
using Xunit;
using static JoystickAcornUI.Tests.Pendant;

namespace JoystickAcornUI.Tests
{
    public class EncoderTests
    {
        [Fact]
        public void StepJogPulsesSelectedAxisAndDropsDetentsWithinSendInterval()
        {
            using var pendant = new Pendant(
                Buttons(100, AxisY) + Buttons(200) +
                Detents(400, 1, 0, 0) + Detents(1000, -1, 0, 0) + Detents(1150, -1, 0, 0) + Detents(1800, 0, 0, 1),
                outputs: "1082,1094");
            AppSettings s = pendant.Settings;
            // With a 400 ms interval, the detent at 1150 comes 150 ms after the one at 1000 and is
            // dropped, leaving one Y- pulse.
            s.SendIntervalMs = 400;

            pendant.Expect(
                Message("Joystick verbunden"),
                Pulse(s.EventJogYPlus), Pulse(s.EventJogYMinus), Pulse(s.EventSpindleHigher));
        }

        [Fact]
        public void ContinuousJogHoldsFollowsAndReleasesWhenIdle()
        {
            using var pendant = new Pendant(Detents(300, 1, 0, 0) + Detents(500, 1, 0, 0) + Detents(600, -1, 0, 0) + Detents(700, 0, 1, 0));
            AppSettings s = pendant.Settings;
            // The reversal at 600 releases X+ and holds X-, and the Y detent at 700 pulses feed
            // while X- is held; once idle, X- is released, then stop is pulsed and the job
            // cancelled.
            s.ContKeepAliveMs = 400;
            s.ContStopTimeoutMs = 200;

            pendant.Expect(
                Message("Joystick verbunden"),
                $"SetSkinEventState({s.EventJogXPlus}, 1)",
                $"SetSkinEventState({s.EventJogXPlus}, 0)",
                $"SetSkinEventState({s.EventJogXMinus}, 1)",
                Pulse(s.EventFeedHigher),
                $"SetSkinEventState({s.EventJogXMinus}, 0)",
                Pulse(s.EventStopUi), "CancelExecution()");
        }

        [Fact]
        public void FeedAndSpindleEncodersPulseTheirEvents()
        {
            using var pendant = new Pendant(Detents(100, 0, 1, 0) + Detents(300, 0, -1, 0) + Detents(500, 0, 0, 1) + Detents(700, 0, 0, -1));
            AppSettings s = pendant.Settings;

            pendant.Expect(
                Message("Joystick verbunden"),
                Pulse(s.EventFeedHigher), Pulse(s.EventFeedLower), Pulse(s.EventSpindleHigher), Pulse(s.EventSpindleLower));
        }
    }
}
