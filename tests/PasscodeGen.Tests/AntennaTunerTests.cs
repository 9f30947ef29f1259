using System;
using System.Drawing;
using System.Windows.Forms;
using PasscodeGen.Controls.AntennaTuner;
using PasscodeGen.Forms.AntennaTuner;
using Xunit;

namespace PasscodeGen.Tests
{
    public class AntennaTunerTests
    {
        /// <summary>
        /// Runs body with a tuner window open on the simulated radio, whose tuner setting is
        /// tunerSetting when given.
        /// </summary>
        private static void WithTuner(Action<AntennaTunerForm, ComPortManager> body, int? tunerSetting = null)
        {
            Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio())
                using (var manager = radio.Connect())
                using (var tuner = new AntennaTunerForm(manager))
                {
                    if (tunerSetting != null) manager.SetNumericMenuValue(83, tunerSetting.Value, 5);
                    tuner.Show();
                    body(tuner, manager);
                    // Closed as a user closes it, then what the radio still sent is let through.
                    tuner.Close();
                    Ui.WaitFor(() => false, 300);
                }
            });
        }

        [Fact]
        public void ImpedanceButtonSwitchesTheRadioToHiZ()
        {
            WithTuner((tuner, manager) =>
            {
                var button = Ui.Field<ImpedanceToggleButton>(tuner, "impedanceToggleButton");
                button.PerformClick();
                Assert.Equal("HiZ", button.Text);
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 83) == "00128"));
            });
        }

        [Fact]
        public void ElementsWindowFollowsTheTunerAndOutlivesItsClose()
        {
            WithTuner((tuner, manager) =>
            {
                Ui.Call(tuner, "ShowElementsButton_Click", null, EventArgs.Empty);
                var elements = Ui.Field<TunerElementsForm>(tuner, "elementsForm");
                var coils = Ui.Field<Label[]>(elements, "coilLeds");
                var capacitors = Ui.Field<Label[]>(elements, "capacitorLeds");

                // A click on L3 sets bit 2 of L, and C2 sets bit 1 of C / 256.
                Ui.Call(coils[2], "OnClick", EventArgs.Empty);
                Ui.Call(capacitors[1], "OnClick", EventArgs.Empty);
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 83) == "00516"));
                Assert.Equal(coils[2].BackColor, capacitors[1].BackColor);
                Assert.NotEqual(coils[2].BackColor, coils[0].BackColor);

                tuner.Location = new Point(40, 30);
                Assert.True(Ui.WaitFor(() => elements.Location == new Point(tuner.Right + 10, tuner.Top)));

                // Closed by the user, the window is only hidden, and the tuner still updates it.
                elements.Close();
                Assert.True(Ui.WaitFor(() => !elements.Visible));
                Assert.False(elements.IsDisposed);
                Ui.Call(tuner, "AntennaTunerForm_KeyDown", tuner, new KeyEventArgs(Keys.Up));
                Assert.Equal(coils[2].BackColor, coils[0].BackColor);
            });
        }

        [Fact]
        public void ClosingWhileTuningGivesThePowerBack()
        {
            WithTuner((tuner, manager) =>
            {
                manager.SetNumericMenuValue(1, 20, 2);
                Ui.Field<Button>(tuner, "tuneButton").PerformClick();
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 1) == "10"));

                tuner.Close();
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 1) == "20"));
            });
        }

        // The simulator, started with seed 7, matches the antenna at this setting.
        private static readonly int matchL, matchC;

        static AntennaTunerTests()
        {
            var seed = new Random(7);
            matchL = seed.Next(128);
            matchC = seed.Next(256);
        }

        [Fact]
        public void SwrOfTheRadioMovesTheMeter()
        {
            WithTuner((tuner, manager) =>
            {
                manager.SetNumericMenuValue(83, matchC << 8 | matchL, 5);

                var meter = Ui.Field<SwrMeterControl>(tuner, "swrMeter");
                var label = Ui.Field<Label>(tuner, "tunerSwrLabel");
                Assert.True(Ui.WaitFor(() => meter.Value == 0 && label.Text == "SWR: 1.0"));
                using (var picture = new Bitmap(meter.Width, meter.Height))
                    meter.DrawToBitmap(picture, new Rectangle(Point.Empty, meter.Size));
                Assert.NotNull(Ui.Field<Bitmap>(meter, "_scaleCache"));
            });
        }

        [Fact]
        public void FirstReadingOfSegmentOneMovesTheLabel()
        {
            // Eight steps of L from the match is meter segment 1, SWR 1.1.
            WithTuner((tuner, manager) =>
            {
                var meter = Ui.Field<SwrMeterControl>(tuner, "swrMeter");
                Assert.True(Ui.WaitFor(() => meter.Value == 1 && Ui.Field<Label>(tuner, "tunerSwrLabel").Text == "SWR: 1.1"));
            }, matchC << 8 | (matchL < 64 ? matchL + 8 : matchL - 8));
        }

        [Fact]
        public void KnobStepsStayInsideTheRange()
        {
            Ui.Run(() =>
            {
                using (var knob = new RotaryTunerControl { Minimum = 0, Maximum = 128, Step = 5 })
                {
                    knob.Value = 128;
                    Assert.Equal(125, knob.Value);
                }
            });
        }

        [Fact]
        public void MeterSentToTheSegmentItIsPassingStopsThere()
        {
            Ui.Run(() =>
            {
                using (var meter = new SwrMeterControl())
                {
                    meter.Value = 15;
                    do Ui.Call(meter, "AnimTimer_Tick", null, EventArgs.Empty); while (meter.Value < 5);
                    int passing = meter.Value;
                    meter.Value = passing;
                    for (int i = 0; i < 60; i++) Ui.Call(meter, "AnimTimer_Tick", null, EventArgs.Empty);
                    Assert.Equal(passing, meter.Value);
                }
            });
        }
    }
}
