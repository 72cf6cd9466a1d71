/*
 * Table checks of Italian fiscal code and VAT number validation, covering the check character,
 * length, letter case, surrounding spaces, null and non-digit input.
 */
namespace Agenda.Tests;

public class IdentifierValidatorTests
{
    [Theory]
    [InlineData("RSSMRA85T10A562S", true)]
    [InlineData(" rssmra85t10a562s ", true)]
    [InlineData("RSSMRA85T10A562T", false)]
    [InlineData("RSSMRA85T10A56", false)]
    [InlineData(null, false)]
    public void FiscalCodeNeedsItsCheckLetter(string code, bool valid) =>
        Assert.Equal(valid, IdentifierValidator.IsValidFiscalCode(code));

    [Theory]
    [InlineData("12345678903", true)]
    [InlineData("12345678901", false)]
    [InlineData("1234567890", false)]
    [InlineData("1234567890A", false)]
    public void VatNumberNeedsItsCheckDigit(string number, bool valid) =>
        Assert.Equal(valid, IdentifierValidator.IsValidVatNumber(number));
}
