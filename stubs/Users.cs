// Stands in for the platform's user administration: its user entity, the data plug-in contract
// that it calls when a user is saved or deleted, and the session lifestyle of plug-ins. The
// stand-in has no database session to share, so a session-lifestyle plug-in is made per resolve.
using System;
using ApplicationSuite.Common.Interfaces;
using Castle.MicroKernel.Registration;

namespace ApplicationSuite.Data.Entities
{
    public class SvFWUser
    {
        public string username { get; set; }

        public string user_TelNum { get; set; }
    }
}

namespace ApplicationSuite.Data.PluginBases
{
    public interface ISvDataPlugin<T> : IDisposable
    {
        void Update(T obj);

        void Delete(T obj);
    }

    public abstract class SvDataPluginBase<T> : ISvDataPlugin<T>
    {
        public abstract void Update(T obj);

        public abstract void Delete(T obj);

        public abstract void Dispose();
    }
}

namespace ApplicationSuite.Common.Interfaces
{
    public interface IUnitOfWorkProvider
    {
    }
}

namespace ApplicationSuite.Data.Session
{
    public class UnitOfWorkProvider : IUnitOfWorkProvider
    {
    }

    public static class SessionLifestyleExtensions
    {
        public static ComponentRegistration<T> HasSessionLifestyle<T>(this ComponentRegistration<T> registration) where T : class
        {
            return registration.LifestyleTransient();
        }
    }
}
