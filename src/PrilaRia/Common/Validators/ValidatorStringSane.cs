/*
 * Throws ValidatorException for null and for any string that is not one or more ASCII letters,
 * digits, underscores, dots or hyphens.
 */
using System.Text.RegularExpressions;
using PrilaRia.Common.Validators;

namespace PrilaRia.Common.Validators {
    public class ValidatorStringSane : IValidator<string> {
        /// <summary>
        /// "a.b-c_1" matches; "a b", "é" and the empty string do not.
        /// </summary>
        private readonly Regex regex = new Regex(@"^[a-zA-Z0-9_.-]+$");

        public void Validate(string validateMe) {
            if (validateMe == null) {
                throw new ValidatorException("input is null");
            }

            if (regex.IsMatch(validateMe) == false) {
                throw new ValidatorException("no whitespaces or fancy characters allowed");
            }
        }
    }
}
