/*
 * Tests address parsing and address lists. AddressCollection splits a header string into
 * MailAddress2 items at commas and semicolons outside quotes and is edited through Windows Runtime
 * vector calls. MailAddress2 separates the display name from the address, quotes names that hold
 * special characters and turns a Unicode domain into its xn-- form. It also builds the RCPT TO
 * command line. Listed walks an iterator into one space-joined string, so a whole list and its
 * order can be checked in one assertion.
 */
using System;
using System.Collections.Generic;
using EASendMail;
using Windows.Foundation.Collections;
using Xunit;

namespace MailLibrary.Tests
{
    public class AddressTests
    {
        /// <summary>
        /// Starts at the iterator's current item and stops when HasCurrent turns false, so an
        /// iterator fresh from First() yields every address in order.
        /// </summary>
        private static string Listed(IIterator<MailAddress2> it)
        {
            List<string> names = new List<string>();
            for (; it.HasCurrent; it.MoveNext())
                names.Add(it.Current.Address);
            return string.Join(" ", names);
        }

        [Fact]
        public void AListSplitsAtCommasAndSemicolonsOutsideQuotes()
        {
            // The comma inside the quoted "Doe, John" does not split, so there are three items.
            // ToString puts each address in angle brackets and joins them with ", " whatever
            // separator the input used.
            AddressCollection list = new AddressCollection("a@b.c, \"Doe, John\" <j@x.com>; c@d.e");
            Assert.Equal(3, list.Count);
            Assert.Equal("a@b.c j@x.com c@d.e", Listed(list.First()));
            Assert.Equal("Doe, John", list[1].Name);
            Assert.Equal("<a@b.c>, \"Doe, John\" <j@x.com>, <c@d.e>", list.ToString());
            Assert.Equal(0, new AddressCollection("").Count);
            Assert.Equal(1, new AddressCollection(" ; x@y.z ,, ").Count);
        }

        [Fact]
        public void VectorOperationsEditTheList()
        {
            AddressCollection list = new AddressCollection("one@x.com");
            list.Append(new MailAddress2("three@x.com"));
            list.InsertAt(1, new MailAddress2("Two <two@x.com>"));
            list.Add("four@x.com; five@x.com");
            Assert.Equal(5u, list.Size);
            Assert.Equal("two@x.com", list.GetAt(1).Address);
            Assert.True(list.IndexOf(new MailAddress2("THREE@x.com"), out uint index));
            Assert.Equal(2u, index);
            Assert.False(list.IndexOf(new MailAddress2("none@x.com"), out index));

            // The view is taken before the edits below and still shows all five original
            // addresses, so it is a snapshot rather than a live window.
            IVectorView<MailAddress2> view = list.GetView();
            list.SetAt(0, new MailAddress2("first@x.com"));
            list.RemoveAt(1);
            list.RemoveAtEnd();
            Assert.Equal("first@x.com three@x.com four@x.com", Listed(list.First()));
            // With three items left (first, three, four), ToString(1, 3) gives the second and
            // third.
            Assert.Equal("<three@x.com>, <four@x.com>", list.ToString(1, 3));
            Assert.Equal(5u, view.Size);
            Assert.Equal("one@x.com", view.GetAt(0).Address);
            Assert.Equal("one@x.com two@x.com three@x.com four@x.com five@x.com", Listed(view.First()));

            MailAddress2[] some = new MailAddress2[5];
            // GetMany copies from index 1 to the end, which is two items, into the front of the
            // array and returns that count; some[1] is the second one copied.
            Assert.Equal(2u, list.GetMany(1, some));
            Assert.Equal("four@x.com", some[1].Address);
            list.ReplaceAll(new[] { new MailAddress2("only@x.com") });
            Assert.Equal("<only@x.com>", list.ToString());
            list.Clear();
            Assert.Equal("", list.ToString());
        }

        /// <summary>
        /// The cases cover a bare address, whose name is empty and which is still bracketed on
        /// output. They also cover a quoted name with a comma that stays quoted, escaped inner
        /// quotes, single quotes and spaces inside the brackets (normalised to double quotes and no
        /// spaces), and a Unicode domain given back in xn-- form.
        /// </summary>
        [Theory]
        [InlineData("john@x.com", "", "john@x.com", "<john@x.com>")]
        [InlineData("John Smith <john@x.com>", "John Smith", "john@x.com", "John Smith <john@x.com>")]
        [InlineData("\"Smith, John\" <john@x.com>", "Smith, John", "john@x.com", "\"Smith, John\" <john@x.com>")]
        [InlineData("\"Doe, \\\"JD\\\" John\" <j@x.com>", "Doe, \"JD\" John", "j@x.com", "\"Doe, \\\"JD\\\" John\" <j@x.com>")]
        [InlineData("'J. Smith' < john@x.com >", "J. Smith", "john@x.com", "\"J. Smith\" <john@x.com>")]
        [InlineData("Ops <ops@bücher.example>", "Ops", "ops@xn--bcher-kva.example", "Ops <ops@xn--bcher-kva.example>")]
        public void MailAddressParsesNameAndAddressAndQuotesSpecials(string mailbox, string name, string address, string text)
        {
            MailAddress2 mail = new MailAddress2(mailbox);
            Assert.Equal(name, mail.Name);
            Assert.Equal(address, mail.Address);
            Assert.Equal(text, mail.ToString());
        }

        [Fact]
        public void MailAddressGivesTheRcptToFormAndTheUnicodeDomain()
        {
            MailAddress2 mail = new MailAddress2("Ops", "ops@bücher.example");
            // The command line carries the encoded domain and ends with CR LF. An Additional value
            // is appended after one space.
            Assert.Equal("RCPT TO:<ops@xn--bcher-kva.example>\r\n", mail.ToRcptToString());
            mail.Additional = "NOTIFY=SUCCESS";
            Assert.Equal("RCPT TO:<ops@xn--bcher-kva.example> NOTIFY=SUCCESS\r\n", mail.ToRcptToString());
            Assert.Equal("ops@bücher.example", mail.UnicodeAddress);
            Assert.Equal("xn--bcher-kva.example", mail.GetAddressDomain());
            // A CR LF in Additional or in the address throws ArgumentException, so no second
            // command can be slipped into the RCPT TO line.
            Assert.Throws<ArgumentException>(() => mail.Additional = "NOTIFY=SUCCESS\r\nRSET");
            Assert.Throws<ArgumentException>(() => new MailAddress2("Ops", "ops@x.com\r\nRSET"));
        }
    }
}
