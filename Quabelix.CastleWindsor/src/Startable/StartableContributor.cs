/*
 * Marks component models as startable by writing configuration attributes, for every model that a
 * supplied predicate accepts. When the contributor is added to the kernel's model builder,
 * ProcessModel runs once per built model. It copies the start and stop method names chosen at
 * construction, or Start and Stop when none are given, into the model's configuration attributes.
 * Castle's startable facility reads these attributes to decide which methods to call.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.LifecycleConcerns;
using Castle.MicroKernel.ModelBuilder;
using System;
using System.Globalization;

namespace Quabelix.CastleWindsor.Startable
{
    public class StartableContributor : IContributeComponentModelConstruction
    {
        /// <summary>
        /// Name of the default start method on components
        /// </summary>
        private const string DefaultStartMethodName = "Start";

        /// <summary>
        /// Name of the default stop method on components
        /// </summary>
        private const string DefaultStopMethodName = "Stop";

        /// <summary>
        /// Predicate for determining whether or not a component model is startable
        /// </summary>
        private readonly Predicate<ComponentModel> predicate;

        /// <summary>
        /// The method to use for starting <see cref="IStartable"/> components
        /// </summary>
        private readonly string startMethod;

        /// <summary>
        /// The method to use for stopping <see cref="IStartable"/> components
        /// </summary>
        private readonly string stopMethod;

        /// <summary>
        /// Construct an instance of <see cref="StartableContributor"/>
        /// </summary>
        /// <param name="predicate">Predicate for use in determining whether or not a component model is startable</param>
        /// <param name="startMethod">The optional method to use for starting <see cref="IStartable"/> components</param>
        /// <param name="stopMethod">The optional method to use for stopping <see cref="IStartable"/> components</param>
        public StartableContributor(Predicate<ComponentModel> predicate, string startMethod = null, string stopMethod = null)
        {
            // A null predicate is rejected here, so ProcessModel never has to check it.
            this.predicate = predicate ?? throw new ArgumentNullException("predicate");
            // Only null falls back to the default name; an empty string is kept as given.
            this.startMethod = startMethod ?? DefaultStartMethodName;
            this.stopMethod = stopMethod ?? DefaultStopMethodName;
        }

        /// <inheritdoc />
        public void ProcessModel(IKernel kernel, ComponentModel model)
        {
            // Models the predicate rejects are left untouched, while accepted ones get all three
            // attributes, overwriting any values already there.
            if (this.predicate(model))
            {
                // Configuration attributes hold strings, so the flag is stored as the invariant
                // text form of true.
                model.Configuration.Attributes["startable"] = true.ToString(CultureInfo.InvariantCulture);
                model.Configuration.Attributes["startMethod"] = this.startMethod;
                model.Configuration.Attributes["stopMethod"] = this.stopMethod;
            }
        }
    }
}
