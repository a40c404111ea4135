/*
 * A WPF validation rule that accepts an empty path or a path to an existing file.
 */
namespace FilePathValidation
{
    using System.Globalization;
    using Calmedor.Localization;
    using System.IO;
    using System.Windows.Controls;

    class FilePathRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var filePath = value as string;

            // A null or non-string value counts as empty too, so leaving the field blank passes.
            if (string.IsNullOrEmpty(filePath))
            {
                return ValidationResult.ValidResult;
            }

            return new ValidationResult(File.Exists(filePath), ResourceNames.FilePathValidationRule_PathNotExists.ToString());
        }
    }
}
