/*
 * Tests CheckUserDataValidity, which returns null when the data passes for the given user type and
 * otherwise the tag of the rejected field, together with the OtherUtil checks it uses. Valid()
 * gives a baseline that passes for every type tried. Each failing case changes exactly one value,
 * so the returned tag must be that value's.
 */
using System.Collections.Generic;
using EltaRio;
using Xunit;

namespace Security.Tests.QualeTro
{
    /// <summary> The rules of the user's data (UserDataContainer.CheckUserDataValidity and OtherUtil). </summary>
    public class UserDataTests
    {
        /// <summary>
        /// A region flag ORed into the entity type; the region field ST is checked only when this
        /// flag is present.
        /// </summary>
        const UserEnum Kyiv = UserEnum.REGION_KYIV;

        /// <summary>
        /// Built fresh on each call, so one case's changes never reach another.
        /// </summary>
        static Dictionary<string, string> Valid()
        {
            return new Dictionary<string, string>
            {
                { "CN", "Петренко Іван Олегович" }, { "SN", "Петренко" }, { "G", "Іван Олегович" }, { "C", "UA" },
                { "ST", "Київська" }, { "L", "Біла Церква" }, { "O", "ТОВ «Приклад»" }, { "OU", "Відділ продажу" },
                { "T", "Директор" }, { "EDRPOU", "12345678" }, { "DRFO", "1234567890" }, { "UNDR", "12345678-12345" },
                { "email", "petrenko@example.ua" }, { "isStamp", "false" }, { "SERIALNUMBER", "UA-12345678-1" }
            };
        }

        [Theory]
        [InlineData(UserEnum.ENTITY_LEGAL_UO | Kyiv)]
        [InlineData(UserEnum.ENTITY_BANK | Kyiv)]
        [InlineData(UserEnum.ENTITY_PHYSIC | Kyiv)]
        [InlineData(UserEnum.ENTITY_AUTO)]
        public void ValidDataPasses(UserEnum userType)
        {
            var container = new UserDataContainer();
            Assert.Null(container.CheckUserDataValidity(Valid(), userType));
        }

        [Theory]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "CN", "")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "CN", "12345")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "SN", "Петренко2")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO | Kyiv, "ST", "")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "L", "-Київ")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "O", "")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "T", "123")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "EDRPOU", "1234567")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "DRFO", "")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "email", "petrenko@example")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "SERIALNUMBER", "UA-1234567-1")]
        [InlineData(UserEnum.ENTITY_LEGAL_UO, "UNDR", "12345678-1234")]
        [InlineData(UserEnum.ENTITY_LEGAL_FOP, "O", "ФОП Інший")]
        [InlineData(UserEnum.ENTITY_BANK, "OU", "№1")]
        [InlineData(UserEnum.ENTITY_PHYSIC, "DRFO", "А1234567")]
        [InlineData(UserEnum.ENTITY_AUTO, "EDRPOU", "12345678901")]
        public void OneWrongValueIsNamed(UserEnum userType, string tag, string value)
        {
            var data = Valid();
            // In the baseline, O differs from CN. For FOP the test first copies CN into O, so the
            // one change made next is the value that fails.
            if (userType == UserEnum.ENTITY_LEGAL_FOP)
                data["O"] = data["CN"];
            data[tag] = value;
            // Success needs the exact tag that was changed, not just any non-null result.
            Assert.Equal(tag, new UserDataContainer().CheckUserDataValidity(data, userType));
        }

        [Fact]
        public void RegionIsCheckedOnlyWithItsFlag()
        {
            var data = Valid();
            data["ST"] = "";
            // An empty ST passes when the region flag is absent.
            Assert.Null(new UserDataContainer().CheckUserDataValidity(data, UserEnum.ENTITY_PHYSIC));
            // An undefined type returns this fixed message, spelled as the code returns it,
            // instead of a tag.
            Assert.Equal("undefiend userType", new UserDataContainer().CheckUserDataValidity(data, UserEnum.ENTITY_NOT_DEFINED));
        }

        [Theory]
        [InlineData("1234567890", true)]
        [InlineData("КВ123456", true)]
        [InlineData("КВ1234567", false)]
        [InlineData("К123456", false)]
        public void EdrpouOrPassport(string value, bool valid)
        {
            // Ten digits pass, as do two Cyrillic letters followed by six digits. Seven digits
            // after the letters fail, and so does a single letter.
            Assert.Equal(valid, OtherUtil.ValidEDRPOU(value));
        }

        [Theory]
        [InlineData("123456789", true)]
        [InlineData("12345678", false)]
        [InlineData("ABCDEFGHI123456", false)]
        public void DrfoOrPassport(string value, bool valid)
        {
            // Nine digits pass, eight fail, and fifteen mixed letters and digits fail.
            Assert.Equal(valid, OtherUtil.ValidDRFL(value));
        }

        [Theory]
        [InlineData("Івано-Франківськ", true)]
        [InlineData("Кам'янець-Подільський", true)]
        public void NamesAndPlaces(string value, bool valid)
        {
            // A hyphen or an apostrophe inside the name is accepted.
            Assert.Equal(valid, OtherUtil.ValidSurname(value));
        }

        [Theory]
        [InlineData("UA-12345678-1234", true)]
        [InlineData("UA-12345678-12345", false)]
        [InlineData("UK-12345678-1", false)]
        public void SerialNumber(string value, bool valid)
        {
            // After UA and eight digits, a one-digit suffix (the baseline) or a four-digit suffix
            // passes and a five-digit one fails. Any other country prefix fails.
            Assert.Equal(valid, OtherUtil.ValidSerialNumber(value));
        }
    }
}
