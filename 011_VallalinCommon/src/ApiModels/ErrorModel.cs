/*
 * Wraps one error message string in an object of its own.
 */
namespace Vallalin.Common.ApiModels
{
    public class ErrorModel
    {
        public string Error { get; set; }
    }
}
