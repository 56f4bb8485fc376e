/*
 * Maps an invoice to NAV invoiceData XML through XmlSerializer. Invoice is the root and holds one
 * invoiceExchange, which carries a head (supplier, customer, invoice data), an array of lines and
 * a summary. Every class and enum is bound to the Ns namespace, so each element is written as a
 * qualified name in it. Choice points are object-typed properties whose XmlElement attributes pick
 * the element name from the runtime type; VatRateType alone needs ItemElementName to choose among
 * names. Value-typed members have no Specified or ShouldSerialize companions, so they are written
 * even at their defaults (false, 0, 0001-01-01).
 */
using System;
using System.Xml.Serialization;

namespace NpgsqlTeszt1
{
    // NAV Online Invoice "invoiceData" 1.0 classes for XmlSerializer. Only the members that
    // AdatokBeolvasasa fills are modelled; names and order follow the schema's sequences.

    [XmlType(AnonymousType = true, Namespace = Invoice.Ns)]
    [XmlRoot("Invoice", Namespace = Invoice.Ns, IsNullable = false)]
    public class Invoice
    {
        /// <summary>
        /// The target namespace of the root and of every XmlType here; the tests read invoice2.xml
        /// with this same URI.
        /// </summary>
        public const string Ns = "http://schemas.nav.gov.hu/OSA/1.0/data";

        /// <summary>
        /// Only InvoiceExchangeType is mapped for this object property, so XmlSerializer throws
        /// when it meets a value of any other type.
        /// </summary>
        [XmlElement("invoiceExchange", typeof(InvoiceExchangeType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class InvoiceExchangeType
    {
        public InvoiceHeadType invoiceHead { get; set; }

        /// <summary>
        /// XmlArrayItem produces an invoiceLines wrapper element with one line child per array
        /// entry, and null entries are left out rather than written as nil.
        /// </summary>
        [XmlArrayItem("line", IsNullable = false)]
        public LineType[] invoiceLines { get; set; }

        public SummaryType invoiceSummary { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class InvoiceHeadType
    {
        public SupplierInfoType supplierInfo { get; set; }

        public CustomerInfoType customerInfo { get; set; }

        public InvoiceDataType invoiceData { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class SupplierInfoType
    {
        public TaxNumberType supplierTaxNumber { get; set; }

        public string communityVatNumber { get; set; }

        public string supplierName { get; set; }

        public AddressType supplierAddress { get; set; }

        /// <summary>
        /// A plain bool, so false is written when nothing sets it.
        /// </summary>
        public bool individualExemption { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class TaxNumberType
    {
        /// <summary>
        /// The three parts of a dashed tax number; for 12345676-2-41 the tests expect 12345676, 2
        /// and 41 in these elements.
        /// </summary>
        public string taxpayerId { get; set; }

        public string vatCode { get; set; }

        public string countyCode { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class AddressType
    {
        /// <summary>
        /// simpleAddress is the only address form mapped here.
        /// </summary>
        [XmlElement("simpleAddress", typeof(SimpleAddressType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class SimpleAddressType
    {
        public string countryCode { get; set; }

        public string postalCode { get; set; }

        public string city { get; set; }

        public string additionalAddressDetail { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class CustomerInfoType
    {
        public TaxNumberType customerTaxNumber { get; set; }

        public string communityVatNumber { get; set; }

        public string thirdStateTaxId { get; set; }

        public string customerName { get; set; }

        public AddressType customerAddress { get; set; }

        public string customerBankAccountNumber { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class InvoiceDataType
    {
        public string invoiceNumber { get; set; }

        public InvoiceCategoryType invoiceCategory { get; set; }

        /// <summary>
        /// DataType date writes only yyyy-MM-dd and drops the time; a value of 14 May 2018 at
        /// midnight comes out as 2018-05-14.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime invoiceIssueDate { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryDate { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryPeriodStart { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryPeriodEnd { get; set; }

        /// <summary>
        /// In the tested output this repeats the delivery date, 2018-05-15.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime invoiceAccountingDeliveryDate { get; set; }

        public string currencyCode { get; set; }

        /// <summary>
        /// Written even if it is never set, as 0.
        /// </summary>
        public decimal exchangeRate { get; set; }

        public bool selfBillingIndicator { get; set; }

        /// <summary>
        /// Enum member names are the XML text, so PaymentMethodType.CASH is written as CASH.
        /// </summary>
        public PaymentMethodType paymentMethod { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime paymentDate { get; set; }

        public bool cashAccountingIndicator { get; set; }

        public InvoiceAppearanceType invoiceAppearance { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class LineType
    {
        /// <summary>
        /// A string rather than a number; the tests expect 1, 2, 3 in the order the lines are read.
        /// </summary>
        public string lineNumber { get; set; }

        public bool advanceIndicator { get; set; }

        /// <summary>
        /// Wrapped like invoiceLines: a productCodes element holding a productCode element for each
        /// entry.
        /// </summary>
        [XmlArrayItem("productCode", IsNullable = false)]
        public ProductCodeType[] productCodes { get; set; }

        public string lineDescription { get; set; }

        public decimal quantity { get; set; }

        public string unitOfMeasure { get; set; }

        public decimal unitPrice { get; set; }

        /// <summary>
        /// lineAmountsNormal is the only line-amount form mapped.
        /// </summary>
        [XmlElement("lineAmountsNormal", typeof(LineAmountsNormalType))]
        public object Item { get; set; }

        public bool intermediatedService { get; set; }

        public AggregateInvoiceLineDataType aggregateInvoiceLineData { get; set; }

        public bool depositIndicator { get; set; }

        public MarginSchemeType marginSchemeIndicator { get; set; }

        [XmlArrayItem("ekaerId", IsNullable = false)]
        public string[] ekaerIds { get; set; }

        public bool obligatedForProductFee { get; set; }

        public decimal GPCExcise { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class ProductCodeType
    {
        public ProductCodeCategoryType productCodeCategory { get; set; }

        public string productCodeValue { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class LineAmountsNormalType
    {
        public decimal lineNetAmount { get; set; }

        public VatRateType lineVatRate { get; set; }

        public decimal lineVatAmount { get; set; }

        public decimal lineVatAmountHUF { get; set; }

        /// <summary>
        /// The property name and the element name differ; the element is named
        /// lineGrossAmountNormal, which is what the tests look for.
        /// </summary>
        [XmlElement("lineGrossAmountNormal")]
        public decimal lineGrossAmount { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class VatRateType
    {
        /// <summary>
        /// Two of the three choices are bool, so the type alone can't name the element;
        /// XmlChoiceIdentifier makes the serializer take the name from ItemElementName. Set both
        /// together: 27m with vatPercentage, or true with vatOutOfScope or
        /// vatDomesticReverseCharge. Left unset, ItemElementName is vatPercentage, the enum's first
        /// member.
        /// </summary>
        [XmlElement("vatPercentage", typeof(decimal))]
        [XmlElement("vatOutOfScope", typeof(bool))]
        [XmlElement("vatDomesticReverseCharge", typeof(bool))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// XmlIgnore keeps the choice selector itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class AggregateInvoiceLineDataType
    {
        public decimal lineExchangeRate { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime lineDeliveryDate { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class SummaryType
    {
        /// <summary>
        /// Each entry becomes its own summaryNormal element.
        /// </summary>
        [XmlElement("summaryNormal", typeof(SummaryNormalType))]
        public object[] Items { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class SummaryNormalType
    {
        /// <summary>
        /// XmlElement on an array writes repeated summaryByVatRate elements with no wrapper, unlike
        /// the XmlArrayItem arrays above.
        /// </summary>
        [XmlElement("summaryByVatRate")]
        public SummaryByVatRateType[] summaryByVatRate { get; set; }

        public decimal invoiceNetAmount { get; set; }

        public decimal invoiceVatAmount { get; set; }

        public decimal invoiceVatAmountHUF { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public class SummaryByVatRateType
    {
        public VatRateType vatRate { get; set; }

        public decimal vatRateNetAmount { get; set; }

        public decimal vatRateVatAmount { get; set; }
    }

    [XmlType(Namespace = Invoice.Ns)]
    public enum InvoiceCategoryType
    {
        /// <summary>
        /// Member names here are written verbatim as element text, so renaming one changes the XML.
        /// </summary>
        NORMAL,
    }

    [XmlType(Namespace = Invoice.Ns)]
    public enum PaymentMethodType
    {
        TRANSFER,
        CASH,
        CARD,
        OTHER,
    }

    [XmlType(Namespace = Invoice.Ns)]
    public enum InvoiceAppearanceType
    {
        PAPER,
    }

    [XmlType(Namespace = Invoice.Ns)]
    public enum ProductCodeCategoryType
    {
        VTSZ,
        SZJ,
        OTHER,
    }

    [XmlType(Namespace = Invoice.Ns)]
    public enum MarginSchemeType
    {
        TRAVEL_AGENCY,
    }

    /// <summary>
    /// IncludeInSchema false leaves this enum out of any generated schema; it serves only as the
    /// choice selector.
    /// </summary>
    [XmlType(Namespace = Invoice.Ns, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        /// <summary>
        /// Each member name must equal an element name declared on VatRateType.Item, because the
        /// serializer matches the two by name.
        /// </summary>
        vatPercentage,
        vatOutOfScope,
        vatDomesticReverseCharge,
    }
}
