/*
 * Checks that a Step hands its log, modules, steps config, update mode and configuration entries
 * to the control assigned as its StepUi, and that it relays the control's CanProceed with the
 * control as sender.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Drarotro.Platform.WebInstaller.Core;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    [Collection("WebInstaller")]
    public class WizardStepTests
    {
        /// <summary>
        /// A step as the installer program writes them: it may go on once it is entered.
        /// </summary>
        private class WelcomeStep : BaseWizardStep
        {
            public override bool CanRecedStep() { return false; }

            public override void EnterStep() { RaiseCanProceedEvent(EventArgs.Empty); }

            public override void ExitStep() { }

            public override bool IsStepNeeded() { return ModulesConfig != null; }
        }

        [Fact]
        public void Step_PassesItsSettingsAndEventsToTheStepControl()
        {
            var log = new Logger();
            var modules = new XElement("modules");
            var stepsConfig = new StepsConfig();
            var step = new Step { Log = log, ModulesConfig = modules, StepsConfig = stepsConfig, UpdateMode = true };
            object proceededBy = null;
            step.CanProceed += (sender, e) => proceededBy = sender;

            using (var control = new WelcomeStep())
            {
                // Settings set on the Step before StepUi is assigned still reach the control, and
                // the entry added after the assignment is visible through the control's
                // StepConfigurations as well.
                step.StepUi = control;
                step.StepConfigurations["LicenceFile"] = "licence.lic";

                Assert.IsAssignableFrom<FadeControl>(control);
                Assert.Same(log, control.Log);
                Assert.Same(modules, control.ModulesConfig);
                Assert.Same(stepsConfig, control.StepsConfig);
                Assert.True(control.UpdateMode);
                Assert.Equal("licence.lic", control.StepConfigurations["LicenceFile"]);
                // True here because the control's ModulesConfig is set.
                Assert.True(step.IsStepNeeded());

                // EnterStep reaches the control's EnterStep, whose RaiseCanProceedEvent fires the
                // Step's CanProceed with the control as sender.
                step.EnterStep();

                Assert.Same(control, proceededBy);
            }
        }
    }
}
