using System.IO;
using JobEstimation.ApiClient;

namespace JobEstimation.Wpf.SowGeneration
{
    /// <summary>
    /// Makes the scope-of-work Word document of an estimate.
    /// </summary>
    public interface ISowDocument
    {
        Stream Generate(Estimate estimate);
    }
}
