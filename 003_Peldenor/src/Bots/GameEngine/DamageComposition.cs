/*
 * Produces randomized damage split across body, navigation, weapons, scanner and communication
 * units. Each category gets its percent of a fixed pool of potential units, cut by a random share
 * of its loss potential. Update recomputes the amounts and Clear zeroes them; both mark the cached
 * total stale so TotalUnits sums it again on the next read.
 */
using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// custom generated class that allows flexible details about damage composition
    /// </summary>
    internal class DamageComposition
    {
        /// <summary>
        /// Set up a damage generator
        /// </summary>
        /// <param name="units"></param>
        /// <param name="bodyPercent"></param>
        /// <param name="bodyPercentLossPotential"></param>
        /// <param name="navPercent"></param>
        /// <param name="navPercentLossPotential"></param>
        /// <param name="weaponsPercent"></param>
        /// <param name="weaponsPercentLossPotential"></param>
        /// <param name="scannerPercent"></param>
        /// <param name="scannerPercentLossPotential"></param>
        /// <param name="commPercent"></param>
        /// <param name="commPercentLossPotential"></param>
        internal DamageComposition(int units, float bodyPercent, float bodyPercentLossPotential,
            float navPercent, float navPercentLossPotential, float weaponsPercent,
            float weaponsPercentLossPotential, float scannerPercent, float scannerPercentLossPotential,
            float commPercent, float commPercentLossPotential)
        {
            // The units count is the pool that every category's percent is applied to in Update.
            _potentialUnits = units;
            _bodyPercent = bodyPercent;
            _bodyPercentLossPotential = bodyPercentLossPotential;
            _navPercent = navPercent;
            _navPercentLossPotential = navPercentLossPotential;
            _weaponsPercent = weaponsPercent;
            _weaponsPercentLossPotential = weaponsPercentLossPotential;
            _scannerPercent = scannerPercent;
            _scannerPercentLossPotential = scannerPercentLossPotential;
            _commPercent = commPercent;
            _commPercentLossPotential = commPercentLossPotential;
        }

        /// <summary>
        /// Refresh the state of the unit distribution
        /// </summary>
        /// <param name="distribute"></param>
        internal void Update(bool distribute)
        {
            // Worked example: 100 units, percent 0.5, loss potential 0.2, NextDouble 0.5 gives 100
            // * 0.5 * (1 - 0.1) = 45. The int cast truncates, so 44.9 becomes 44; a loss potential
            // of 0 always yields the full share.
            BodyUnits = (int)(_potentialUnits * _bodyPercent * (1.0d - _random.NextDouble() * _bodyPercentLossPotential));
            // When distribute is false only BodyUnits is refreshed, and the other four keep their
            // earlier values, such as zero after Clear.
            if (distribute)
            {
                NavUnits = (int)(_potentialUnits * _navPercent * (1.0d - _random.NextDouble() * _navPercentLossPotential));
                WeaponsUnits = (int)(_potentialUnits * _weaponsPercent * (1.0d - _random.NextDouble() * _weaponsPercentLossPotential));
                ScannerUnits = (int)(_potentialUnits * _scannerPercent * (1.0d - _random.NextDouble() * _scannerPercentLossPotential));
                CommUnits = (int)(_potentialUnits * _commPercent * (1.0d - _random.NextDouble() * _commPercentLossPotential));
            }
            // The unit fields just changed, so the cached sum is dropped here.
            _totalUnits = -1;
        }

        /// <summary>
        /// Zero out the number of units
        /// </summary>
        internal void Clear()
        {
            BodyUnits = NavUnits = WeaponsUnits = ScannerUnits = CommUnits = 0;
            _totalUnits = -1;
        }

        /// <summary>
        /// Total number of units
        /// </summary>
        internal int TotalUnits
        {
            get
            {
                // -1 marks the total as stale. Assigning the unit fields directly does not reset
                // it, so only Update and Clear make the next read recompute.
                if (_totalUnits == -1)
                {
                    _totalUnits = BodyUnits + NavUnits + WeaponsUnits + ScannerUnits + CommUnits;
                }

                return _totalUnits;
            }
        }

        internal int BodyUnits;
        internal int NavUnits;
        internal int WeaponsUnits;
        internal int ScannerUnits;
        internal int CommUnits;

        private Random _random = new Random();
        private int _totalUnits = -1;
        private int _potentialUnits;
        private float _bodyPercent;
        private float _navPercent;
        private float _weaponsPercent;
        private float _scannerPercent;
        private float _commPercent;
        private float _bodyPercentLossPotential;
        private float _navPercentLossPotential;
        private float _weaponsPercentLossPotential;
        private float _scannerPercentLossPotential;
        private float _commPercentLossPotential;
    }
}
