using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GeneratorsLib;

namespace Generators.Device
{
    /// <summary>
    /// The generators in use: found through the generators factory, initialized, and closed when
    /// they are not needed or lost.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        public class GeneratorEventArgs : EventArgs
        {
            public GeneratorEventArgs(Generator generator) { Generator = generator; }
            public Generator Generator { get; }
        }

        private readonly IGeneratorsFactory _factory;
        private readonly List<Generator> _generators = new List<Generator>();

        /// <summary>
        /// Creates the generators factory of the COM library.
        /// </summary>
        public DeviceManager() : this(GeneratorsFactory.Create())
        {
        }

        public DeviceManager(IGeneratorsFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Raised before a generator is closed, while its channels can still be used.
        /// </summary>
        public event EventHandler<GeneratorEventArgs> GeneratorClosing = delegate { };

        /// <summary>
        /// A copy of the list, so a generator can be closed while it is enumerated.
        /// </summary>
        public IEnumerable<Generator> Generators => _generators.ToArray();

        public IEnumerable<Channel> Channels => _generators.SelectMany(g => g.Channels).ToArray();

        /// <summary>
        /// Asks the factory for a generator of each type; a device not yet in the list is
        /// initialized and added, the generators already open are kept as they are.
        /// </summary>
        public void UpdateDeviceList()
        {
            foreach (GeneratorType type in Enum.GetValues(typeof(GeneratorType)))
            {
                try
                {
                    IGenerator device = _factory.CreateGenerator(type);
                    if (device == null || _generators.Any(g => g.Type == type && g.SerialNumber == device.GetHardID()))
                        continue;
                    device.Initialize();
                    _generators.Add(new Generator(device) { Manager = this });
                }
                catch (COMException ex)
                {
                    ApplicationLog.Warning("No generator of type " + type, ex);
                }
            }
        }

        public void CloseGenerator(Generator generator)
        {
            if (!_generators.Contains(generator))
                return;
            GeneratorClosing(this, new GeneratorEventArgs(generator));
            generator.Dispose();
            _generators.Remove(generator);
        }

        /// <summary>
        /// Closes the generators none of whose channels is enabled.
        /// </summary>
        public void CloseAllDisabled()
        {
            foreach (var generator in Generators.Where(g => g.Channels.All(channel => !channel.Enabled)))
                CloseGenerator(generator);
        }

        public void Dispose()
        {
            foreach (var generator in _generators)
                generator.Dispose();
            _generators.Clear();
        }
    }
}
