using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// One invoice as read from the workbook. String fields default to empty rather than null;
    /// the totals are computed from the lines, never read, so they always add up.
    /// </summary>
    internal sealed class InvoiceData
    {
        public string DocumentKind = "invoice";
        public string Currency = "EUR";
        public string InvoiceNumber = "";
        public DateTime InvoiceDate;
        public DateTime? DeliveryDate;
        public DateTime? DueDate;
        public DateTime? BillingPeriodStart;
        public DateTime? BillingPeriodEnd;
        public string BuyerReference = "";
        // BT-23: the billing process that XRechnung requires; the workbook may name another.
        public string BusinessProcessType = "urn:fdc:peppol.eu:2017:poacc:billing:01.0";
        public string PurchaseOrderReference = "";
        public string PreviousInvoiceNumber = "";
        public DateTime? PreviousInvoiceDate;
        public string PaymentIban = "";
        public string PaymentBic = "";
        public string PaymentAccountName = "";
        public string PaymentReference = "";
        public string Note = "";
        public string ExemptionReason = "";
        public decimal DocumentAllowance;
        public decimal DocumentCharge;
        public decimal PrepaidAmount;
        public decimal? WorkbookNetTotal;
        public decimal? WorkbookTaxTotal;
        public decimal? WorkbookGrandTotal;
        public readonly InvoiceParty Seller = new InvoiceParty();
        public readonly InvoiceParty Buyer = new InvoiceParty();
        public readonly List<InvoiceLine> Lines = new List<InvoiceLine>();

        public bool IsCreditNote
        {
            get { return string.Equals(DocumentKind, "creditnote", StringComparison.OrdinalIgnoreCase); }
        }

        public decimal LineTotal
        {
            get { return RoundMoney(Lines.Sum(line => line.NetAmount)); }
        }

        public decimal TaxBasisTotal
        {
            get { return RoundMoney(LineTotal - RoundMoney(DocumentAllowance) + RoundMoney(DocumentCharge)); }
        }

        public decimal TaxTotal
        {
            get { return RoundMoney(GetTaxGroups().Sum(group => group.Tax)); }
        }

        public decimal GrandTotal
        {
            get { return RoundMoney(TaxBasisTotal + TaxTotal); }
        }

        public decimal DuePayable
        {
            get { return RoundMoney(GrandTotal - RoundMoney(PrepaidAmount)); }
        }

        /// <summary>
        /// One group per tax category and rate, in the order of first appearance. The document
        /// allowance and charge are shared out over the groups in proportion to their line sums;
        /// the last group takes the rounding rest, so the shares add up to the cent.
        /// </summary>
        public List<TaxGroup> GetTaxGroups()
        {
            List<TaxGroup> groups = Lines
                .GroupBy(line => new { line.TaxCategory, line.TaxRate })
                .Select(group => new TaxGroup
                {
                    Category = group.Key.TaxCategory,
                    Rate = group.Key.TaxRate,
                    LineTotal = RoundMoney(group.Sum(line => line.NetAmount))
                })
                .ToList();
            decimal lineTotal = LineTotal;
            // Rounded as the XML states them, so the group shares add up to the stated amounts.
            decimal allowance = RoundMoney(DocumentAllowance);
            decimal charge = RoundMoney(DocumentCharge);
            decimal allowanceLeft = allowance;
            decimal chargeLeft = charge;
            for (int i = 0; i < groups.Count; i++)
            {
                TaxGroup group = groups[i];
                bool last = i == groups.Count - 1;
                decimal share = lineTotal == 0m ? (last ? 1m : 0m) : group.LineTotal / lineTotal;
                group.Allowance = last ? allowanceLeft : RoundMoney(allowance * share);
                group.Charge = last ? chargeLeft : RoundMoney(charge * share);
                allowanceLeft -= group.Allowance;
                chargeLeft -= group.Charge;
                group.Basis = RoundMoney(group.LineTotal - group.Allowance + group.Charge);
                group.Tax = RoundMoney(group.Basis * group.Rate / 100m);
            }

            return groups;
        }

        /// <summary>Commercial rounding to the cent, 0.005 away from zero.</summary>
        public static decimal RoundMoney(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }

    internal sealed class InvoiceParty
    {
        public string Name = "";
        public string Street = "";
        public string Postcode = "";
        public string City = "";
        public string CountryCode = "";
        public string VatId = "";
        public string TaxNumber = "";
        public string Email = "";
        public string Phone = "";
        public string ContactName = "";
    }

    internal sealed class InvoiceLine
    {
        public string Id = "";
        public string ProductId = "";
        public string Description = "";
        public decimal Quantity;
        // UnitDisplay is the unit as written in the workbook, UnitCode its UN/ECE code.
        public string UnitDisplay = "";
        public string UnitCode = "";
        public decimal UnitPrice;
        public decimal TaxRate;
        public string TaxCategory = "S";
        public decimal NetAmount;

        public string DisplayUnit
        {
            get { return string.IsNullOrWhiteSpace(UnitDisplay) ? UnitCode : UnitDisplay; }
        }
    }

    internal sealed class TaxGroup
    {
        public string Category = "S";
        public decimal Rate;
        public decimal LineTotal;
        public decimal Allowance;
        public decimal Charge;
        public decimal Basis;
        public decimal Tax;
    }
}
