/*
 * Builds validator chains by appending rule objects to a Validator<T>, which runs them in
 * insertion order. The first ValidatorException thrown aborts the chain. DefaultValidators holds
 * shared static chains for character, account, clan names and passwords, and IsValid turns a
 * thrown ValidatorException into a false result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;


namespace PrilaRia.Common.Validators
{
    public static class DefaultValidators
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DefaultValidators));
        /// <summary>
        /// Add returns the same instance, so each expression builds one chain holding all its rules
        /// in order. An empty name therefore fails on the emptiness rule before the size rule runs.
        /// </summary>
        public static IValidator<string> CharacterName = new Validator<string>().Add(new ValidatorStringNotEmpty()).Add(new ValidatorStringSize(3, 32)).Add(new ValidatorStringSaneWithSpaces()).Add(new ValidatorNoMultipleSpaces());
        public static IValidator<string> AccountName = new Validator<string>().Add(new ValidatorStringNotEmpty()).Add(new ValidatorStringSize(6, 32)).Add(new ValidatorStringSane());
        /// <summary>
        /// IsValid masks the logged input by comparing the chain by reference against this field. A
        /// separately built chain with the same rules would log the raw text.
        /// </summary>
        public static IValidator<string> Password = new Validator<string>().Add(new ValidatorStringNotEmpty()).Add(new ValidatorStringSize(6, 32));

        /// <summary>
        /// Uses the same rules as CharacterName, but as its own instance.
        /// </summary>
        public static IValidator<string> ClanName =
            new Validator<string>().Add(new ValidatorStringNotEmpty()).Add(new ValidatorStringSize(3, 32))
                .Add(new ValidatorStringSaneWithSpaces()).Add(new ValidatorNoMultipleSpaces());

        /// <summary>
        /// Only ValidatorException is caught; any other exception reaches the caller. Failures are
        /// logged together with the input, except that Password input is masked.
        /// </summary>
        public static bool IsValid(string validateMe, IValidator<string> validator)        
        {
            try
            {
                validator.Validate(validateMe);
                return true;
            }
            catch (ValidatorException ex)
            {
                // The check skips the string formatting when warnings are disabled.
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("string '{0}' is not valid: {1}", validator == Password ? "***" : validateMe, ex.Message);
                }
                return false;
            }
        }
    }

    public class Validator<T> : IValidator<T>
    {
        public void Validate(T validateMe)
        {
            // An empty chain throws rather than passing, so a Validator with no rules rejects
            // every input.
            if (validators == null || validators.Count == 0)
            {
                throw new ValidatorException("no validator specified");
            }

            // A rule only ever sees input that passed all the earlier rules.
            foreach (IValidator<T> validator in validators)
            {
                validator.Validate(validateMe);
            }
        }

        public Validator<T> Add(IValidator<T> validator)
        {
            validators.Add(validator);
            return this;
        }

        /// <summary>
        /// The list is created with the object, so Add never meets null.
        /// </summary>
        List<IValidator<T>> validators = new List<IValidator<T>>();
    }

    public class ValidatorException : Exception
    {
        public ValidatorException (string message)
            : base(message)
        {
        }
    }

    public class ValidatorNoMultipleSpaces : IValidator<string>
    {
        /// <summary>
        /// Matches two or more consecutive whitespace characters of any kind, such as two spaces or
        /// a tab followed by a space. A single space between words passes.
        /// </summary>
        Regex regex = new Regex(@"\s\s+");

        public void Validate(string validateMe)
        {
            // Null is rejected here because Regex.IsMatch throws on null input.
            if (validateMe == null)
            {
                throw new ValidatorException("input is null");
            }

            if (this.regex.IsMatch(validateMe))
            {
                throw new ValidatorException("no multiple whitespaces allowed");
            }
        }
    }

    public class ValidatorStringNotEmpty : IValidator<string>
    {
        public void Validate(string validateMe)
        {
            // Rejects both null and "". A whitespace-only string such as " " passes this rule.
            if (string.IsNullOrEmpty(validateMe))
            {
                throw new ValidatorException("string is empty");
            }
        }
    }
}
