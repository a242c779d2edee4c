// Replacement for Standard.Licensing.Validation (the Standard.Licensing package is not served
// here): a validation chain of assertions and a signature check, and the failures it reports.
namespace Standard.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; set; }

        string HowToResolve { get; set; }
    }

    public class GeneralValidationFailure : IValidationFailure
    {
        public string Message { get; set; }

        public string HowToResolve { get; set; }
    }

    public class LicenseExpiredValidationFailure : IValidationFailure
    {
        public string Message { get; set; }

        public string HowToResolve { get; set; }
    }

    /// <summary>
    /// Steps added to one chain object (And() returns the same chain, so a step added to a chain
    /// kept in a variable counts too). AssertValidLicense runs every step and returns the failures.
    /// </summary>
    public interface IValidationChain
    {
        IValidationChain And();

        IValidationChain AssertThat(Predicate<License> predicate, IValidationFailure failure);

        IValidationChain Signature(string publicKey);

        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    internal class ValidationChain : IValidationChain
    {
        private readonly License _license;
        private readonly List<(Predicate<License> Check, IValidationFailure Failure)> _steps = new();

        public ValidationChain(License license) => _license = license;

        public IValidationChain And() => this;

        public IValidationChain AssertThat(Predicate<License> predicate, IValidationFailure failure)
        {
            _steps.Add((predicate, failure));
            return this;
        }

        public IValidationChain Signature(string publicKey) =>
            AssertThat(license => license.VerifySignature(publicKey), new GeneralValidationFailure
            {
                Message = "The licence signature does not match its data",
                HowToResolve = "The licence text was changed or damaged, or it was signed with another key: use the licence as issued."
            });

        public IEnumerable<IValidationFailure> AssertValidLicense() =>
            _steps.Where(step => !step.Check(_license)).Select(step => step.Failure).ToList();
    }
}
