/*
 * A generic validator contract whose Validate returns void, so a failure cannot be reported
 * through a return value.
 */
namespace PrilaRia.Common.Validators
{
    public interface IValidator<T>
    {
        void Validate(T validateMe);
    }
}
