namespace Welsaria.Peldenor.Core.Model
{
    public enum FunctionType
    {
        /// <summary>
        /// No function type. As a filter (GetFunctions, GetMembers) it selects every function;
        /// Function, Unknown and Undefined are other names of this "any type" value.
        /// None comes last so that ToString gives "None" under Mono, which names an aliased value
        /// after its last member.
        /// </summary>
        Function = 0,
        Unknown = 0,
        Undefined = 0,
        None = 0,
        /// <summary>
        /// Starts at 1; same values as DeviceType and ProductType.
        /// </summary>
        Bus = 1,
        Power,
        Schematic
    }
}
