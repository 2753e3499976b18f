namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// One stored customer. String fields default to empty rather than null; the country to DE.
    /// </summary>
    internal sealed class CustomerRecord
    {
        public string Id = "";
        public string CustomerNumber = "";
        public string Name = "";
        public string Street = "";
        public string Postcode = "";
        public string City = "";
        public string CountryCode = "DE";
        public string VatId = "";
        public string Email = "";
        public string BuyerReference = "";
        public int PaymentTermsDays;
        public bool Archived;

        public CustomerRecord Copy()
        {
            return (CustomerRecord)MemberwiseClone();
        }
    }
}
