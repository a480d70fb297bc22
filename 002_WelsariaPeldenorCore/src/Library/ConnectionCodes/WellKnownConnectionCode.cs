namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    /// <summary>
    /// well-known connection code numbers used in the API
    /// </summary>
    public enum WellKnownConnectionCode
    {
        /// <summary>
        /// /1/1/0 On-Off
        /// </summary>
        OO=1,

        /// <summary>
        /// /1/1/8 On-Off inversé
        /// </summary>
        IOO=2,
        
        /// <summary>
        /// /5/1/2 3-state fan switching
        /// </summary>
        TSS=3,

        /// <summary>
        /// /25/1/21 ON/OFF Feedback
        /// </summary>
        FO=4,

        /// <summary>
        /// /5/1/0 Dim control
        /// </summary>
        DC=5,
        /// <summary>
        /// /5/1/1 Dim Value
        /// </summary>
        DV=6,
        /// <summary>
        /// /17/1/1 Scene No
        /// </summary>
        SN=8,

        /// <summary>
        /// /254/2/1 MultiUpDown
        /// </summary>
        MUD=11,

        /// <summary>
        /// Position + Ajustement + Valeur + Nombre de pas (Blind Control)
        /// </summary>
        SSUD=12, 

        /// <summary>
        /// /35/1/59 HVAC Mode
        /// </summary>
        HM=31,
    }
}
