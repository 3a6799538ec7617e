/*
 * Throws ValidatorException unless a non-null string's length lies within an inclusive range.
 */
using System;
using PrilaRia.Common.Validators;

namespace PrilaRia.Common.Validators {
    public class ValidatorStringSize : IValidator<string> {
        /// <summary>
        /// Public fields read on each Validate call, so changes made after construction take
        /// effect.
        /// </summary>
        public int MinSize;
        public int MaxSize;

        public ValidatorStringSize(int minSize, int maxSize) {
            MinSize = minSize;
            MaxSize = maxSize;
        }

        public void Validate(string validateMe) {
            if (validateMe == null) {
                throw new ValidatorException("input is null");
            }

            // Bounds are inclusive and Length counts UTF-16 code units: with 3 and 5, "abc" and
            // "abcde" pass, while "ab" and "abcdef" fail.
            if (validateMe.Length < MinSize || validateMe.Length > MaxSize) {
                throw new ValidatorException(String.Format("the length must be between {0} and {1}", MinSize, MaxSize));
            }
        }
    }
}
