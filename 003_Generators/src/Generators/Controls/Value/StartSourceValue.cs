/*
 * Wraps a StartSource value for display. ToString looks up a localized name in the application
 * resources, and Equals compares only the wrapped source, so two wrappers of the same source count
 * as equal.
 */
using System.Linq;
using System.Text;
using Generators.Properties;
using GeneratorsLib;

namespace Generators.Controls.Value
{
    class StartSourceValue
    {
        private readonly StartSource _source;

        public StartSource GetStartSource()
        {
            return _source;
        }
        public StartSourceValue(StartSource source)
        {
            _source = source;
        }

        public override string ToString()
        {
            var name = new StringBuilder();
            switch (_source)
            {
                case StartSource.InternalStart:
                name.Append(Resources.StartSource_InternalStart);
                    break;
                case StartSource.ExternalStart:
                    name.Append(Resources.StartSource_ExternalStart);
                    break;
                case StartSource.AnotherChanStart:  
                    name.Append(Resources.StartSource_AnotherChanStart);
                    break;
                case StartSource.TriggerStart:
                    name.Append(Resources.StartSource_TriggerStart);
                    break;
                // Values without their own resource entry show the fixed text "UnknownSource"
                // instead of throwing.
                default:
                    name.Append("UnknownSource");
                    break;
            }
            return name.ToString();
        }

        /// <summary>
        /// A null or a non-StartSourceValue argument gives a null left side, so the result is
        /// false.
        /// </summary>
        public override bool Equals(object obj) { return (obj as StartSourceValue)?.GetStartSource() == _source; }
    }
}
