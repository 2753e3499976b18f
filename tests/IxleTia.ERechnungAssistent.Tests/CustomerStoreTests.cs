/*
 * Exercises CustomerStore: saving new and changed customers, searching, the required-field and
 * duplicate checks, archiving, and the CSV export. Each test runs inside a new JournalTestFolder
 * and relies on starting with no customers, as the numbering from K-00001 and the empty searches
 * after refused saves show. The "Database" collection keeps these tests from running alongside the
 * other classes in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class CustomerStoreTests
    {
        /// <summary>
        /// Builds a valid customer with a fixed street and a 14-day payment term; country and
        /// customer number are left unset.
        /// </summary>
        private static CustomerRecord Customer(string name, string postcode, string city, string email = "")
        {
            return new CustomerRecord { Name = name, Street = "Hauptstraße 1", Postcode = postcode, City = city, Email = email, PaymentTermsDays = 14 };
        }

        [Fact]
        public void SavedCustomersGetIdAndNumberAndAreFoundByEachField()
        {
            using (new JournalTestFolder())
            {
                CustomerRecord first = CustomerStore.Save(Customer("Müller GmbH", "01067", "Dresden", "buchhaltung@mueller.example"));
                CustomerRecord second = CustomerStore.Save(Customer("Schulz KG", "80331", "München"));

                Assert.False(string.IsNullOrEmpty(first.Id));
                // Numbers are handed out in save order with five digits: K-00001, then K-00002.
                Assert.Equal(new[] { "K-00001", "K-00002" }, new[] { first.CustomerNumber, second.CustomerNumber });
                // The query matches the name regardless of case, the number, part of the postcode,
                // the city and an e-mail fragment, and each finds only the first customer.
                foreach (string query in new[] { "müller", "K-00001", "0106", "dresden", "@mueller" })
                    Assert.Equal(first.Id, CustomerStore.Search(query, false).Single().Id);
                // An empty query lists every customer that is not archived.
                Assert.Equal(2, CustomerStore.Search("", false).Count);

                second.City = "Augsburg";
                // Saving a record that already has an Id updates it: the search still finds a
                // single Schulz, now in Augsburg.
                CustomerStore.Save(second);
                Assert.Equal("Augsburg", CustomerStore.Search("Schulz", false).Single().City);
            }
        }

        /// <summary>
        /// Each row breaks one rule and names a word the error message must contain. A country of
        /// one space counts as missing, and 3651 days is over the 3650-day limit that the message
        /// states.
        /// </summary>
        [Theory]
        [InlineData("", "Hauptstraße 1", "DE", 0, "Name")]
        [InlineData("Müller GmbH", "", "DE", 0, "Straße")]
        [InlineData("Müller GmbH", "Hauptstraße 1", " ", 0, "Land")]
        [InlineData("Müller GmbH", "Hauptstraße 1", "DE", 3651, "3650")]
        public void RequiredFieldsAndPaymentTermAreChecked(string name, string street, string country, int days, string named)
        {
            using (new JournalTestFolder())
            {
                CustomerRecord customer = new CustomerRecord { Name = name, Street = street, Postcode = "01067", City = "Dresden", CountryCode = country, PaymentTermsDays = days };
                Assert.Contains(named, Assert.Throws<InvalidOperationException>(() => CustomerStore.Save(customer)).Message);
                // A refused save stores nothing, archived customers included.
                Assert.Empty(CustomerStore.Search("", true));
            }
        }

        [Fact]
        public void DuplicateIsRefusedNamingTheStoredCustomer()
        {
            using (new JournalTestFolder())
            {
                CustomerRecord stored = CustomerStore.Save(Customer("Müller GmbH", "01067", "Dresden"));
                // The customer is archived yet still counts for the duplicate check, and the
                // message names its archived state.
                CustomerStore.SetArchived(stored.Id, true);

                // Same name and postcode, with spaces and case ignored; a different city does not
                // make it a new customer.
                string sameName = Assert.Throws<InvalidOperationException>(() => CustomerStore.Save(Customer(" müller gmbh ", "01067", "Dresden-Neustadt"))).Message;
                Assert.Contains("Müller GmbH", sameName);
                Assert.Contains("archiviert", sameName);
                CustomerRecord other = Customer("Schulz KG", "80331", "München");
                // A lower-case customer number clashes with K-00001 even though the name differs.
                other.CustomerNumber = "k-00001";
                Assert.Contains("Müller GmbH", Assert.Throws<InvalidOperationException>(() => CustomerStore.Save(other)).Message);
            }
        }

        [Fact]
        public void ArchivedCustomersAreHiddenUnlessAskedFor()
        {
            using (new JournalTestFolder())
            {
                CustomerRecord stored = CustomerStore.Save(Customer("Müller GmbH", "01067", "Dresden"));
                CustomerStore.SetArchived(stored.Id, true);

                Assert.Empty(CustomerStore.Search("Müller", false));
                Assert.True(CustomerStore.Search("Müller", true).Single().Archived);
                CustomerStore.SetArchived(stored.Id, false);
                Assert.Single(CustomerStore.Search("Müller", false));
            }
        }

        [Fact]
        public void CsvIsWrittenForGermanExcel()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                // The name contains a semicolon and quotes, to test CSV quoting.
                CustomerRecord customer = Customer("Müller; Söhne \"Bau\"", "01067", "Dresden");
                customer.CustomerNumber = "K-7";
                customer.Archived = true;
                string path = Path.Combine(folder.Root, "kunden.csv");
                CustomerStore.ExportCsv(path, new[] { customer });

                byte[] bytes = File.ReadAllBytes(path);
                // The file starts with the UTF-8 byte order mark, which lets Excel recognise the
                // encoding of the umlauts.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
                string[] lines = File.ReadAllText(path, Encoding.UTF8).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.StartsWith("Kundennummer;Name;", lines[0]);
                // Fields are separated by semicolons; the name is quoted with its inner quotes
                // doubled. The unset country comes out as DE and three fields stay empty, followed
                // by the 14-day term and Ja for archived.
                Assert.Equal("K-7;\"Müller; Söhne \"\"Bau\"\"\";Hauptstraße 1;01067;Dresden;DE;;;;14;Ja", lines[1]);
            }
        }
    }
}
