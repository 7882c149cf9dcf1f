// Stand-in for the host program's provider model: what a platform provider implements and how the host finds it.
using System;
using System.Collections.Generic;
using System.Reflection;
using NiceIO;

namespace Pram.Core
{
    public abstract class Provider
    {
        public abstract EnvironmentController EnvironmentControllerFor(EnvironmentId environmentId);

        public abstract ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId);

        public abstract string Blurb { get; }

        public abstract string Description { get; }

        public abstract IEnumerable<EnvironmentId> Detect();

        public abstract EnvironmentId GetDefault();

        public abstract ApplicationId DetectApplicationId(NPath applicationPath);

        public abstract ProviderEnvVar[] EnvironmentVariables { get; }

        public virtual EnvironmentId CreateEnvironmentId(string environmentIdDescriptor) => new EnvironmentId(environmentIdDescriptor.Trim());
    }

    /// <summary>
    /// The names the host finds a provider by: given, or read from a type's static Names field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProviderAliasNamesAttribute : Attribute
    {
        public ProviderAliasNamesAttribute(params string[] names)
        {
            Names = names;
        }

        public ProviderAliasNamesAttribute(Type namesType)
        {
            Names = (string[])namesType.GetField("Names", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        public string[] Names { get; }
    }

    public record ProviderEnvVar(string Name, string Description);
}
