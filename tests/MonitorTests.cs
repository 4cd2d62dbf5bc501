/*
 * Tests StateMachine against fixed thresholds 90, 80, 70 and 60, used as fatal, fatal recover,
 * warning and warning recover. It also tests MonitorSettingBuilder's defaults and the in-place
 * update of thresholds. Step feeds one value and checks both out values, and that Status already
 * holds the new status.
 */
using ESM.AS.Provider.Monitor;
using Xunit;

namespace ESM.Tests
{
    public class MonitorTests
    {
        static readonly long[] Thresholds = { 90, 80, 70, 60 };

        public MonitorTests()
        {
            TestEnv.Init();
        }

        static void Step(StateMachine machine, long value, DeviceStatus status, Alert alert)
        {
            DeviceStatus next;
            Alert raised;
            machine.DecideNext(value, Thresholds, out next, out raised);
            Assert.Equal(status, next);
            Assert.Equal(alert, raised);
            Assert.Equal(status, machine.Status);
        }

        [Fact]
        public void StateMachineCrossesUpAtThresholdsAndRecoversOnlyBelowRecoverThresholds()
        {
            StateMachine machine = new StateMachine();
            Step(machine, 50, DeviceStatus.Normal, Alert.None);
            // 70 equals the warning threshold and does not cross it; only 71, strictly above,
            // raises Warning.
            Step(machine, 70, DeviceStatus.Normal, Alert.None);
            Step(machine, 71, DeviceStatus.WarningOver, Alert.Warning);
            // 60 is not below the warning recover level of 60, so WarningOver stays.
            Step(machine, 60, DeviceStatus.WarningOver, Alert.None);
            Step(machine, 91, DeviceStatus.FatalOver, Alert.Fatal);
            Step(machine, 80, DeviceStatus.FatalOver, Alert.None);
            // 80 keeps FatalOver, and 79, below the fatal recover level, steps down one state with
            // FatalRecover.
            Step(machine, 79, DeviceStatus.WarningOver, Alert.FatalRecover);
            Step(machine, 59, DeviceStatus.Normal, Alert.WarningRecover);
            // Jumping from Normal straight past fatal gives Error, while reaching fatal from
            // WarningOver gave Fatal.
            Step(machine, 95, DeviceStatus.FatalOver, Alert.Error);
            // Falling from FatalOver all the way to Normal reports only WarningRecover.
            Step(machine, 10, DeviceStatus.Normal, Alert.WarningRecover);
        }

        [Fact]
        public void FirstDecisionAlertsOnlyWhenOverAThreshold()
        {
            // A new machine with no history alerts at once, Warning at 75 and Fatal at 100.
            Step(new StateMachine(), 75, DeviceStatus.WarningOver, Alert.Warning);
            Step(new StateMachine(), 100, DeviceStatus.FatalOver, Alert.Fatal);
        }

        [Fact]
        public void SettingsHaveDefaultsUntilSetAndThresholdObjectIsChangedInPlace()
        {
            // Index 99 has no stored setting, so it shows flag 0 and a fatal threshold of -1.
            MonitorSetting setting = MonitorSettingBuilder.Build(DeviceType.Cpu, 99);
            Assert.Equal((short)0, setting.MonitorFlag);
            MonitorThreshold upper = setting.ThresholdSet.Upper;
            Assert.Equal(-1, upper.Fatal);

            Assert.Equal(0, setting.ThresholdSet.SetThreshold(new long[] { 9, 8, 7, 6 }));
            // SetThreshold returns 0 and updates the existing Upper object, so a reference held
            // earlier sees the new values.
            Assert.Same(upper, setting.ThresholdSet.Upper);
            Assert.Equal(new long[] { 9, 8, 7, 6 }, new[] { upper.Fatal, upper.FatalRecover, upper.Warning, upper.WarningRecover });
            // A new Build for the same device and index reads the stored warning value 7.
            Assert.Equal(7, MonitorSettingBuilder.Build(DeviceType.Cpu, 99).ThresholdSet.Upper.Warning);
        }
    }
}
