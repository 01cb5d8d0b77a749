/*
 * Pairs an InterpolateType value with a fixed display name. ToString returns that name, so an
 * instance can be shown directly in a list, and Equals compares only the wrapped type. Instances
 * come only from FactoryInterpolate, which covers six types.
 */
using GeneratorsLib;

namespace Generators.Controls.Value
{
    internal class InterpolateValue
    {
        private readonly InterpolateType type;
        public InterpolateType GetInterpolateType()
        {
            return type;
        }
        readonly private string _name;
        /// <summary>
        /// The constructor is private, so every instance carries one of the names assigned in
        /// FactoryInterpolate.
        /// </summary>
        private InterpolateValue(InterpolateType type, string name)
        {
            this.type = type;
            _name = name;
        }

        public static InterpolateValue FactoryInterpolate(InterpolateType type)
        {
            string name="";
            switch (type)
            {
                case InterpolateType.Stepped:
                    {
                        name = "Ступенчатая";
                        break;
                    }
                case InterpolateType.Linear:
                    {
                        name = "Линейная";
                        break;
                    }
                case InterpolateType.Lagranj:
                    {
                        name = "Полином Лагранжа";
                        break;
                    }
                case InterpolateType.AkimSplain:
                    {
                        name = "Сплайн Акима";
                        break;
                    }
                case InterpolateType.PiceQuadratic:
                    {

                        name = "Кусочно-квадратичная";
                        break;
                    }
                case InterpolateType.CubicSplain:
                    {

                        name = "Кубический сплайн";
                        break;
                    }
                // Any type value outside the six cases above gives null instead of an instance, so
                // callers must check the result.
                default:
                    return null;
            }
            return new InterpolateValue(type, name);
        }

        public override string ToString() { return _name; }

        /// <summary>
        /// A null or a non-InterpolateValue argument makes the left side null, and the comparison
        /// returns false.
        /// </summary>
        public override bool Equals(object obj) { return (obj as InterpolateValue)?.GetInterpolateType() == type; }
    }
}
