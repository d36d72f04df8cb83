/*
 * Carries an opportunity's id and name alongside a company record id and company name.
 */
namespace JobEstimation.Common.Models
{
    public class OpportunityModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CompanyRecId { get; set; }
        public string CompanyName { get; set; }
    }
}
