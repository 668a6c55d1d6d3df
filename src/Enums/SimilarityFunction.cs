/*
 * Similarity function choices Cosine, Euclidean and DotProduct; DotProduct takes an underscore in
 * its string, DOT_PRODUCT, unlike its member name.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<SimilarityFunction>))]
    public enum SimilarityFunction
    {
        [EnumValue("COSINE", "Cosine")]
        Cosine,
        [EnumValue("EUCLIDEAN", "Euclidean")]
        Euclidean,
        [EnumValue("DOT_PRODUCT", "Dot Product")]
        DotProduct
    }
}
