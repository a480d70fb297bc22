using System.ComponentModel;

namespace Peldenor.Core.Data.Entities
{
    /// <summary>
    /// Provides interface for use in business entities request validation
    /// that is done via the <see cref="IDataErrorInfo"/>
    /// interface implementation.
    /// </summary>
    public interface IRequestValidation : IDataErrorInfo
    {
        /// <summary>
        /// Gets the entity validator that is used for the validation.
        /// </summary>
        EntityValidator Validator { get; }
    }
}
