/*
 * Registers the QME components with Castle Windsor. The QME user data plugin is registered by name
 * with a session lifestyle. One prebuilt QmeReport and one prebuilt IvrReport are each exposed
 * both as their own type and as a scheduler task plugin.
 */
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Core.Logging;
using ApplicationSuite.Data.Database;

using ApplicationSuite.Data.Entities;
using ApplicationSuite.Data.Session;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using ApplicationSuite.Data.PluginBases;
using ApplicationSuite.Data.Legacy;
using QME.Data.Plugins;


namespace QME.Data.Plugins
{
    public class SvWindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ISvDataPlugin<SvFWUser>>().ImplementedBy<QmeDataPluginForUsers>().DependsOn(Property.ForKey<string>().Eq(string.Empty)).Named("DataPluginForUsers_Qme").HasSessionLifestyle());

            // Instance registration makes the container return this one object for both services;
            // each report gets a logger named after its own type and a report builder factory for
            // that type.
            container.Register(Component.For(typeof(QmeReport), typeof(FW.Scheduler.Service.ITaskPlugin)).Instance(new QmeReport(new UnitOfWorkProvider(), new NamedLoggerFactory(typeof(QmeReport)), new ReportBuilderFactory<QmeReport>(), new IasDatabaseFactory(new LoggerFactory(), new LegacyIasDatabaseFactory(new LoggerFactory())))));
            container.Register(Component.For(typeof(IvrReport), typeof(FW.Scheduler.Service.ITaskPlugin)).Instance(new IvrReport(new UnitOfWorkProvider(), new NamedLoggerFactory(typeof(IvrReport)), new ReportBuilderFactory<IvrReport>(), new IasDatabaseFactory(new LoggerFactory(), new LegacyIasDatabaseFactory(new LoggerFactory())))));
        }
    }
}
