/*
 * Checks that PersonalData is not kept as plain text in Store but reads back unchanged, and that
 * an entry that cannot be decoded reads as an empty string.
 */
using Xunit;

namespace LanraVia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PersonalDataIsStoredCompressedAndBadDataReadsEmpty()
        {
            var s = new DictSettings();
            s.PersonalData = "{\"User\":\"anna\"}";
            Assert.DoesNotContain(s.Store.Values, v => v as string == "{\"User\":\"anna\"}");
            Assert.Equal("{\"User\":\"anna\"}", s.PersonalData);

            // The entry is written straight into Store, bypassing the setter.
            s.Store["PersonalData"] = "not base64!";
            Assert.Equal("", s.PersonalData);
        }
    }
}
