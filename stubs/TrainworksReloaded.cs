// Stand-in for the modding framework (TrainworksReloaded): the data registration builder and the card
// art decorator whose Setup the framework calls for each card-art object it builds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using UnityEngine;

namespace TrainworksReloaded.Core
{
    public static class Railhead
    {
        private static readonly Builder Instance = new();

        public static Builder GetBuilder() => Instance;

        public sealed class Builder
        {
            // The registered data, by the key each plug-in gave.
            public readonly Dictionary<string, IConfiguration> configurations = new();

            // Builds the plug-in's data at once, from files found next to the calling assembly, so a
            // missing or malformed file throws to the caller.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(string key, Action<IConfigurationBuilder> configure)
            {
                string baseDir = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
                IConfigurationBuilder builder = new ConfigurationBuilder().SetBasePath(baseDir);
                configure(builder);
                configurations[key] = builder.Build();
            }
        }
    }
}

namespace TrainworksReloaded.Core.Extensions
{
    public static class ConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder AddMergedJsonFile(this IConfigurationBuilder builder, List<string> files)
        {
            foreach (string file in files)
            {
                builder.AddJsonFile(file, optional: false, reloadOnChange: false);
            }
            return builder;
        }
    }
}

namespace TrainworksReloaded.Core.Interfaces
{
    public interface IDefinition<T>
    {
        T Data { get; }
    }
}

namespace TrainworksReloaded.Base.Prefab
{
    public class GameObjectCardArtDecorator
    {
        // The framework's own decoration is not modelled; plug-ins patch this call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(Core.Interfaces.IDefinition<GameObject> definition)
        {
        }
    }
}
