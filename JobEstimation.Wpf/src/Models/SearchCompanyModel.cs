/*
 * Carries an optional integer Id and a Name string, with no behavior of its own.
 */
namespace JobEstimation.Wpf.Models
{
    public class SearchCompanyModel
    {
        public int? Id { get; set; }
        public string Name { get; set; }
    }
}
