global using Xunit;
global using FormatConvert.Phone;
