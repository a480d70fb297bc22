/*
 * KNX transmission medium, twisted pair (TP) or IP, numbered from 1.
 */
namespace Welsaria.Peldenor.Core.Model
{
    public enum KnxMediumType
    {
        TP = 1,
        IP
    }
}
