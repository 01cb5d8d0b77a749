using System.Collections.Generic;

namespace GraphComponent.Signal
{
    public class LinearTransform
    {
        /// <summary>
        /// Cached result of the test that multiplier is 1 and offset is 0. Both setters recompute
        /// it, so it stays in step with any change made through the properties.
        /// </summary>
        bool _empty = true;
        public float Multiplier
        {
            get { return _multiplier; }
            set { _multiplier = value; _empty = _multiplier == 1 && _offset == 0; }
        }
        float _multiplier = 1;
        float _offset;
        public float Offset
        {
            get { return _offset; }
            set { _offset = value; _empty = _multiplier == 1 && _offset == 0; }
        }

        /// <summary>Возвращает true, если применение данного класса ничего не меняет.</summary>
        public bool IsEmpty()
        {
            return _empty;
        }

        public LinearTransform()
        {
            _empty     = true;
            _multiplier = 1;
            _offset = 0;
        }
        /// <summary>
        /// Works out the identity flag from the given values, so new LinearTransform(1, 0) is
        /// treated as empty, the same as the default constructor.
        /// </summary>
        public LinearTransform(float multiplier, float offset)
        {
            _multiplier = multiplier;
            _offset = offset;
            _empty = _multiplier == 1 && _offset == 0;
        }

        /// <summary>Применяет пребразование. (Непосредственный сигнал * множитель + смещение=сигнал отображаемый)</summary>
        public float ValueTransform(float val)
        {
            return val * _multiplier + _offset;
        }
        /// <summary>Применяет пребразование. (Непосредственный сигнал * множитель + смещение=сигнал отображаемый)</summary>
        public double ValueTransform(double val)
        {
            return val * _multiplier + _offset;
        }
        /// <summary>Применяет обратное преобразование. (Непосредственный сигнал = (сигнал отображаемый - смещение)/множитель)
        /// Так же позволяет применить преобразование к границам области значений на оси Ох.</summary>
        public float ValueReverse(float val)
        {
            // Inverse of ValueTransform. There is no guard for a zero multiplier, so with
            // multiplier 0 the division gives infinity or NaN. Example: multiplier 2, offset 1,
            // displayed 7 gives raw (7 - 1) / 2 = 3.
            return (val - _offset) / _multiplier;
        }
        /// <summary>Применяет обратное преобразование. (Непосредственный сигнал = (сигнал отображаемый - смещение)/множитель)
        /// Так же позволяет применить преобразование к границам области значений на оси Ох.</summary>
        public double ValueReverse(double val)
        {
            return (val - _offset) / _multiplier;
        }

        /// <summary>Применяет пребразование к прямоугольнику. Верх и низ не обязательно меняются местами в зависимости от знака множителя.</summary>
        public void RectTransform(ref RectD rect)
        {
            // An identity transform returns without touching the rectangle, so callers can pass
            // any rectangle at no cost.
            if (_empty)
                return;

            // Zero counts as non-negative here. Top and Bottom then both collapse to the offset
            // and are not swapped.
            if (_multiplier >= 0)
            {
                rect.Top    = rect.Top    * _multiplier + _offset;
                rect.Bottom = rect.Bottom * _multiplier + _offset;
            }
            else
            {
                // A negative multiplier reverses order, so the old Bottom becomes the new Top.
                // Example: Top 10, Bottom 2, multiplier -1, offset 0 gives Top -2, Bottom -10, the
                // same as the min and max rules in RangeTransform.
                double tmp = rect.Bottom * _multiplier + _offset;
                rect.Bottom = rect.Top * _multiplier + _offset;
                rect.Top = tmp;
            }
        }

        /// <summary>Применяет пребразование к диапазону. По возможности меняет местами в зависимости от знака множителя.</summary>
        public void RangeTransform(ref double minVal, ref double maxVal)
        {
            // Unlike RectTransform, there is no identity shortcut here. The arithmetic always
            // runs, but with multiplier 1 and offset 0 the values do not change.
            if (_multiplier >= 0)
            {
                minVal = minVal*_multiplier + _offset;
                maxVal = maxVal*_multiplier + _offset;
            }
            else
            {
                // Swaps the ends so that minVal <= maxVal still holds after a sign flip. Example:
                // range [1, 4], multiplier -2, offset 0 gives [-8, -2].
                double tmp = maxVal*_multiplier + _offset;
                maxVal = minVal*_multiplier + _offset;
                minVal = tmp;
            }
        }

        /// <summary>Применяет пребразование ко всему набору.</summary>
        public void ListTransform(List<DataSample> smpl)
        {
            if (_empty)
                return;
            // The list holds value-type samples, so each element is rebuilt and written back.
            // Changing a copy taken from the indexer would not alter the list.
            for (int i = 0; i < smpl.Count; i++)
                smpl[i] = new DataSample(smpl[i].Time, smpl[i].Value * _multiplier + _offset);
        }
        /// <summary>Применяет пребразование ко всему набору. (set-формат)</summary>
        public void ListTransform(DataSample[] smpl)
        {
            if (_empty)
                return;
            // Array elements are changed in place through the indexer, so no write-back is needed,
            // unlike the List overload.
            for (int i = 0; i < smpl.Length; i++)
                smpl[i].Value = smpl[i].Value * _multiplier + _offset;
        }

        /// <summary>Применяет пребразование ко всему набору. Тут набор меняет своё содержимое,
        /// т. к. структуры вроде как не ссылочные, а GraphSample - как раз структура.</summary>
        public void ListTransform(List<GraphSample> smpl)
        {
            if (_empty)
                return;

            if (_multiplier >= 0)
            {
                for (int i = 0; i < smpl.Count; i++)
                {
                    // Copy, change, store back. The list indexer returns a copy of the struct, so
                    // calling TransformYPos on smpl[i] directly would be lost.
                    GraphSample lp = smpl[i];
                    lp.TransformYPos(_multiplier, _offset);
                    smpl[i] = lp;
                }
            }
            else
            {
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSample lp = smpl[i];
                    lp.TransformYNeg(_multiplier, _offset);
                    smpl[i] = lp;
                }
            }
        }
        /// <summary>Применяет пребразование ко всему набору. Тут набор меняет своё содержимое,
        /// т. к. структуры вроде как не ссылочные, а GraphSample - как раз структура.</summary>
        public void ListTransform(GraphSample[] smpl)
        {
            if (_empty)
                return;

            if (_multiplier >= 0)
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    smpl[i].MinPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MaxPoint.Y = smpl[i].MaxPoint.Y * _multiplier + _offset;
                }
            }
            else
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    // A negative multiplier turns the lowest point into the highest. The whole
                    // points (X as well as Y) are swapped between MinPoint and MaxPoint, so each
                    // extreme keeps its own time.
                    double x2 = smpl[i].MaxPoint.X, y2 = smpl[i].MaxPoint.Y;
                    smpl[i].MaxPoint.X = smpl[i].MinPoint.X;
                    smpl[i].MaxPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MinPoint.X = x2;
                    smpl[i].MinPoint.Y = y2 * _multiplier + _offset;
                }
            }
        }

        /// <summary>Применяет пребразование ко всему набору.</summary>
        public void ListTransform(List<DataSampleProb> smpl)
        {
            if (_empty)
                return;
            // Here the test is > 0, not >= 0 as in the GraphSample overloads. A zero multiplier
            // takes the swap branch, which is harmless because min, average and max all become the
            // offset.
            if (_multiplier > 0)
            {
                for (int i = 0; i < smpl.Count; i++)
                    smpl[i] = new DataSampleProb(smpl[i].Time, smpl[i].ValueMin * _multiplier + _offset, smpl[i].ValueAverage * _multiplier + _offset, smpl[i].ValueMax * _multiplier + _offset);
            }
            else
            {
                // With the sign reversed, the new minimum is the transformed old maximum and the
                // reverse. The average has no partner to swap with.
                for (int i = 0; i < smpl.Count; i++)
                    smpl[i] = new DataSampleProb(smpl[i].Time, smpl[i].ValueMax * _multiplier + _offset, smpl[i].ValueAverage * _multiplier + _offset, smpl[i].ValueMin * _multiplier + _offset);
            }
        }
        /// <summary>Применяет пребразование ко всему набору. (set-формат)</summary>
        public void ListTransform(DataSampleProb[] smpl)
        {
            if (_empty)
                return;
            if (_multiplier > 0)
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    smpl[i].ValueMin     = smpl[i].ValueMin * _multiplier + _offset;
                    smpl[i].ValueAverage = smpl[i].ValueAverage * _multiplier + _offset;
                    smpl[i].ValueMax     = smpl[i].ValueMax * _multiplier + _offset;
                }
            }
            else // multiplier < 0
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    // The old min is saved transformed before ValueMin is overwritten, because it
                    // becomes the new max.
                    float tmp = smpl[i].ValueMin * _multiplier + _offset;
                    smpl[i].ValueMin = smpl[i].ValueMax * _multiplier + _offset;
                    smpl[i].ValueAverage = smpl[i].ValueAverage * _multiplier + _offset;
                    smpl[i].ValueMax = tmp;
                }
            }
        }

        /// <summary>Применяет пребразование ко всему набору. Тут набор меняет своё содержимое,
        /// т. к. структуры вроде как не ссылочные, а GraphSample - как раз структура.</summary>
        public void ListTransform(List<GraphSampleProb> smpl)
        {
            if (_empty)
                return;

            if (_multiplier >= 0)
            {
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSampleProb lp = smpl[i];
                    lp.TransformYPos(_multiplier, _offset);
                    smpl[i] = lp;
                }
            }
            else
            {
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSampleProb lp = smpl[i];
                    lp.TransformYNeg(_multiplier, _offset);
                    smpl[i] = lp;
                }
            }
        }
        /// <summary>Применяет пребразование ко всему набору. (set-формат)</summary>
        public void ListTransform(GraphSampleProb[] smpl)
        {
            if (_empty)
                return;

            if (_multiplier >= 0)
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    smpl[i].MinPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MaxPoint.Y = smpl[i].MaxPoint.Y * _multiplier + _offset;
                    smpl[i].Average    = smpl[i].Average    * _multiplier + _offset;
                }
            }
            else // multiplier < 0
            {
                for (int i = 0; i < smpl.Length; i++)
                {
                    // Same point swap as for GraphSample. Average is transformed in place, because
                    // it has no partner.
                    double x2 = smpl[i].MaxPoint.X, y2 = smpl[i].MaxPoint.Y;
                    smpl[i].MaxPoint.X = smpl[i].MinPoint.X;
                    smpl[i].MaxPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MinPoint.X = x2;
                    smpl[i].MinPoint.Y = y2 * _multiplier + _offset;
                    smpl[i].Average    = smpl[i].Average * _multiplier + _offset;
                }
            }
        }
    }
}
