/*
 * Drives the controller with pendant button reports and checks the exact order of CNC12 actions
 * that each press causes. Buttons() encodes the held buttons as one report at a given millisecond,
 * and an empty Buttons() releases them all. Expect starts the controller and compares the recorded
 * actions in order.
 */
using Xunit;
using static JoystickAcornUI.Tests.Pendant;

namespace JoystickAcornUI.Tests
{
    public class ButtonTests
    {
        [Fact]
        public void ButtonsPulseSkinEventsOncePerPress()
        {
            // Start is still held at 200 while Coolant is added, yet only Coolant pulses, so a
            // button acts on its press; Spindle pressed twice gives spindle start, then stop.
            using var pendant = new Pendant(
                Buttons(100, Start) + Buttons(200, Start, Coolant) + Buttons(300) +
                Buttons(400, Spindle) + Buttons(500) + Buttons(600, Spindle) + Buttons(700) +
                Buttons(800, Feed100) + Buttons(900, Stop) + Buttons(1000));
            AppSettings s = pendant.Settings;

            // Stop pulses EventStopUi before cancelling the job, then shows its message.
            pendant.Expect(
                Message("Joystick verbunden"),
                Pulse(s.EventCycleStart),
                Pulse(s.EventFlood), Message("Flood Toggle"),
                Pulse(s.EventSpindleStart), Message("Spindel An"),
                Pulse(s.EventSpindleStop), Message("Spindel Aus"),
                Pulse(s.EventFeedReset),
                Pulse(s.EventStopUi), "CancelExecution()", Message("STOP"));
        }

        [Fact]
        public void ButtonsRunGCodeCommands()
        {
            // AxisY selects the axis that CurrentAxisZero then zeroes, which gives G92 Y0; Goto0
            // sends two lines joined by a newline.
            using var pendant = new Pendant(
                Buttons(100, Reference) + Buttons(200, ToolOffset) + Buttons(300, AllAxisZero) + Buttons(400, Goto0) +
                Buttons(500, AxisY) + Buttons(600, CurrentAxisZero) + Buttons(700));

            pendant.Expect(
                Message("Joystick verbunden"),
                @"RunCommand(G65 ""C:\cncm\system\home_machine_cycle.cnc"", False)",
                @"RunCommand(G65 ""C:\cncm\system\tool_offset_tool_change.cnc"", False)",
                @"RunCommand(G65 ""C:\cncm\system\set_part_all_zero.cnc"", False)",
                @"RunCommand(G90\nG0 X0 Y0, False)",
                "RunCommand(G92 Y0, False)");
        }

        [Fact]
        public void StepSizesPulseOnlyWhileStepModeIsHeld()
        {
            // Step-size buttons pressed alone at 100 to 200 do nothing; with StepMode held, 1mm
            // pulses EventStepX100, 0.1mm X10 and 0.01mm X1. Both outputs start on, so only the
            // mode message appears.
            using var pendant = new Pendant(
                Buttons(100, Step1mm) + Buttons(150, Step01mm) + Buttons(200, Step001mm) + Buttons(250) +
                Buttons(300, StepMode) + Buttons(350, StepMode, Step1mm) + Buttons(400, StepMode) +
                Buttons(450, StepMode, Step01mm) + Buttons(500, StepMode) + Buttons(550, StepMode, Step001mm) + Buttons(600),
                outputs: "1082,1094");
            AppSettings s = pendant.Settings;

            pendant.Expect(
                Message("Joystick verbunden"),
                Message("Modus: INC / SLOW"),
                Pulse(s.EventStepX100), Pulse(s.EventStepX10), Pulse(s.EventStepX1));
        }

        /// <summary>
        /// The stand-in's PLC flips 1082 (INC) and 1094 (Slow) on their toggle events; the mode
        /// messages are only sent once the outputs are read back as wanted.
        /// </summary>
        [Fact]
        public void ModeButtonsSwitchIncContAndFastSlowTogether()
        {
            // With only 1082 on at start, one EventFastSlowJog pulse comes even before the connect
            // message; after that, ContMode and StepMode each pulse both events, so the two
            // outputs switch together.
            using var pendant = new Pendant(
                Buttons(300, ContMode) + Buttons(400) + Buttons(1500, StepMode) + Buttons(1600),
                outputs: "1082");
            AppSettings s = pendant.Settings;

            pendant.Expect(
                Pulse(s.EventFastSlowJog), Message("Joystick verbunden"),
                Pulse(s.EventIncCont), Pulse(s.EventFastSlowJog), Message("Modus: CONT / FAST"),
                Pulse(s.EventIncCont), Pulse(s.EventFastSlowJog), Message("Modus: INC / SLOW"));
        }
    }
}
