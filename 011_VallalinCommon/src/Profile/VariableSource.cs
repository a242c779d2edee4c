using System.Linq;

namespace Vallalin.Common.Profile
{
    /// <summary>
    /// Описание истоника значения для вычисляемой переменной.
    /// Поддерживается начиная с версии Core 1.2.0.
    /// </summary>
    public class VariableSource
    {
        public const string STATUS_SOURCE_OK = "ok";
        public const string STATUS_SOURCE_MASTER_CONFIG = "master_config";
        public const string STATUS_SOURCE_VALUE = "value";
        public const string STATUS_SOURCE_VALUE_STATE = "value_state";
        public const string STATUS_SOURCE_VALUE_TRANSFORMED = "value_transformed";

        public string Source;
        public string StatusSource;
        public ISourceTransform[] SourceTransformers;
        public ISourceTransform[] StatusTransformers;

        // "Заглушки" - значения/статусы по умолчанию при недоступности или отсутствии источника,
        // можно использовать для отображения таких значений/статусов в gui или передачи в обработку
        // (для этого вместо "colSource" следует указать "source", а вместо "colStatusSource" - "statusSource").
        public string StubSource;
        public string StubStatusSource;

        /// <summary>
        /// Shallow copy: the transformer arrays are shared with the original, so changing an
        /// element through one object is seen through the other.
        /// </summary>
        public VariableSource Clone()
        {
            return new VariableSource
            {
                Source = this.Source,
                StatusSource = this.StatusSource,
                SourceTransformers = this.SourceTransformers,
                StatusTransformers = this.StatusTransformers,
                StubSource =  this.StubSource,
                StubStatusSource =  this.StubStatusSource
            };
        }

        /// <summary>
        /// Clone VariableSource, using specified donor.
        /// If result <paramref x="Source"/> or <paramref x="StatusSource"/> are null or empty -
        /// it's replaced by the donor value (containing some variable name).
        /// If result <paramref x="SourceTransformers"/> or <paramref x="StatusTransformers"/> are null -
        /// they are replaced by the donor value (containing some variable name).
        /// </summary>
        /// <param name="donor"></param>
        /// <returns></returns>
        public VariableSource CloneWithDonor(VariableSource donor)
        {
            // Start from a copy so that this source is never modified; the donor only fills gaps.
            var result = Clone();
            // Empty strings count as missing, just like null, so a donor value replaces "" as
            // well.
            if (string.IsNullOrEmpty(result.Source))
                result.Source = donor.Source;
            if (string.IsNullOrEmpty(result.StatusSource))
                result.StatusSource = donor.StatusSource;
            // An empty transformer array counts as missing too, so a donor array replaces both
            // null and zero-length arrays; the donor array is shared, not copied.
            if (result.SourceTransformers == null || !result.SourceTransformers.Any())
                result.SourceTransformers = donor.SourceTransformers;
            if (result.StatusTransformers == null || !result.StatusTransformers.Any())
                result.StatusTransformers = donor.StatusTransformers;
            if (string.IsNullOrEmpty(result.StubSource))
                result.StubSource = donor.StubSource;
            if (string.IsNullOrEmpty(result.StubStatusSource))
                result.StubStatusSource = donor.StubStatusSource;
            return result;
        }
    }
}
