/*
 * Holds back startup of startable components until host code calls Signal, and refuses that call
 * until the kernel has raised RegistrationCompleted. Init adds a handler that only sets a private
 * flag when registration finishes. Signal checks that flag and then starts everything the base
 * flag has collected.
 */
using Castle.Facilities.Startable;
using System;
using System.Globalization;

namespace Quabelix.CastleWindsor.Startable
{
    /// <summary>
    /// A <see cref="StartFlag"/> designed to allow user-defined timing of startup of all components
    /// </summary>
    /// <remarks>
    /// When this start flag is used, no components are started automatically. Instead, custom code should call
    /// the <see cref="Signal"/> method to indicate when all components should be started.
    /// This start flag will only allow the <see cref="Signal"/> method to be called after all components have
    /// been registered. The regular <see cref="StartFlag"/> signalling mechanism works by starting components
    /// that are registered after the flag is used, so in this case it is unnecessary.
    /// </remarks>
    public class ManuallyTriggeredStartFlag : StartFlag
    {
        /// <summary>
        /// Backing field for the check of whether or not registration is completed
        /// </summary>
        private bool registrationCompleted;

        /// <summary>
        /// Causes an explicit signal that all components which would be started should be started at this point
        /// </summary>
        public override void Signal()
        {
            // The flag stays false until the kernel's RegistrationCompleted event fires, so
            // calling Signal during registration throws instead of starting only part of the
            // components.
            if (!registrationCompleted)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called after all components have been registered", nameof(Signal)));
            }

            StartAll();
        }

        /// <summary>
        /// Initalisation of the instance
        /// </summary>
        /// <remarks>
        /// It performs the instance initalization.
        /// </remarks>
        protected override void Init()
        {
            base.Init();
            // The handler sets the flag and starts nothing, so components still wait for an
            // explicit Signal.
            events.Kernel.RegistrationCompleted += (sender, e) => registrationCompleted = true;
        }
    }
}
