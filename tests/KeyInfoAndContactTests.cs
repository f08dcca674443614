/*
 * Checks the display strings KeyInfo builds from its flags, id and vendor code, and ContactInfo's
 * persistence, XML output and letter texts. Expected values are assembled from the same Resources
 * and Loc properties the code uses, so the tests hold in whatever language those resolve to.
 * ContactInfoTests joins the TestEnvironment collection because a saved contact is read back by a
 * fresh instance through Load.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using WELBETOR.Activation.Properties;
using Xunit;

namespace WELBETOR.Activation.Tests
{
    public class KeyInfoLabelTests
    {
        [Fact]
        public void BrokenKey_LabelsAskToContactSupport()
        {
            var key = new KeyInfo { Id = 0x1234, IsHardware = true, IsGuardant = true, VendorPublicCode = 1255255607u, IsBroken = true };

            // Ids are shown as eight uppercase hex digits, and a broken key appends the
            // contact-support label to all three of its labels.
            Assert.Equal("00001234  " + Resources.KeyTypeHL + " - " + Loc.ContactSupportLabel, key.ChipLabel);
            // The known vendor code 1255255607 is shown by name, as CADEU7G.
            Assert.Equal("ID  00001234  ·  CADEU7G  ·  " + Loc.ContactSupportLabel, key.IdentityLine);
            Assert.EndsWith(" | " + Loc.ContactSupportLabel, key.SecondaryInfo);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ObsoleteKey_IsLabelledObsoleteOnlyWhenHardware(bool hardware)
        {
            // IsObsolete changes the text only for hardware keys; a software key shows the plain
            // SL type.
            var key = new KeyInfo { Id = 255, IsHardware = hardware, IsObsolete = true };

            var expected = hardware
                ? "000000FF (" + Resources.KeyTypeHL + " Guardant, " + Resources.KeyTypeHLObsolete + ")"
                : "000000FF (" + Resources.KeyTypeSL + " Guardant)";
            Assert.Equal(expected, key.DisplayText);
        }

        /// <summary>
        /// Known codes are shown by name, and others as 0x plus eight hex digits, so 255 becomes
        /// 0x000000FF.
        /// </summary>
        [Theory]
        [InlineData(1255255607u, "CADEU7G")]
        [InlineData(255u, "0x000000FF")]
        public void VendorCode_KnownByNameUnknownAsHex(uint code, string label)
        {
            var key = new KeyInfo { Id = 1, IsGuardant = true, VendorPublicCode = code };

            Assert.Equal("ID  00000001  ·  " + label, key.IdentityLine);
            Assert.Equal("00000001 (" + Resources.KeyTypeSL + " Guardant | " + label + ")", key.DisplayText);
        }
    }

    [Collection(TestEnvironment.Name)]
    public class ContactInfoTests
    {
        [Fact]
        public void Save_StoresTrimmedValuesThatLoadReadsBack()
        {
            // The padding around the values shows that Save trims them before storing.
            new ContactInfo { Organization = " Acme GmbH ", FirstName = "Anna ", LastName = " Berg", Mail = " anna@acme.example" }.Save();

            var loaded = new ContactInfo();
            loaded.Load();

            Assert.Equal(("Acme GmbH", "Anna", "Berg", "anna@acme.example"), (loaded.Organization, loaded.FirstName, loaded.LastName, loaded.Mail));
        }

        [Fact]
        public void SaveXml_WritesContactWithoutType()
        {
            var stream = new MemoryStream();
            // The root element is ContactInfo, and no Type element is written.
            new ContactInfo { Organization = "Acme GmbH" }.SaveXml(stream);

            var root = XDocument.Load(new MemoryStream(stream.ToArray())).Root;
            Assert.Equal("ContactInfo", root.Name.LocalName);
            Assert.Equal("Acme GmbH", (string)root.Element("Organization"));
            Assert.Null(root.Element("Type"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ToLetterSubject_NamesMachinePersonAndOrganization(bool trial)
        {
            // Subject: the title, a colon, then the machine name, first and last name joined by a
            // space, and the organization, separated by commas. IsForTrial picks the trial title.
            var contact = new ContactInfo { MachineName = "PC-7", FirstName = "Anna", LastName = "Berg", Organization = "Acme GmbH", IsForTrial = trial };

            var title = trial ? Resources.MailSubjectForTrial : Resources.MailSubject;
            Assert.Equal(title + ": PC-7, Anna Berg, Acme GmbH", contact.ToLetterSubject());
        }

        [Fact]
        public void ToLetterContent_ListsLabelledFieldsThenAdditionalInfo()
        {
            var previous = Thread.CurrentThread.CurrentUICulture;
            // A fixed culture makes the resource labels resolve the same way on every run.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                var contact = new ContactInfo { Organization = "Acme GmbH", FirstName = "Anna", LastName = "Berg", Mail = "anna@acme.example", MachineName = "PC-7" };

                var nl = Environment.NewLine;
                // Each field is its label, a tab and the value on one line; a blank line and the
                // additional-info label follow, then two more empty lines.
                Assert.Equal(
                    Label(Resources.OrganizationLabel) + "\tAcme GmbH" + nl
                    + Label(Resources.FirstNameLabel) + "\tAnna" + nl
                    + Label(Resources.LastNameLabel) + "\tBerg" + nl
                    + Label(Resources.MailLabel) + "\tanna@acme.example" + nl
                    + Label(Resources.MachineNameLabel) + "\tPC-7" + nl
                    + nl
                    + Label(Resources.AdditionalInfoLabel) + nl + nl + nl,
                    contact.ToLetterContent());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        /// <summary>
        /// The letter shows the form labels without their access-key underscores.
        /// </summary>
        private static string Label(string formLabel) => formLabel.Replace("_", string.Empty);
    }
}
