/*
 * Checks how PatchOperation reads a text manifest entry and how it maps the words of the XML
 * manifest to EPatchOp.
 */
using System;
using PatchBotNS;
using Xunit;

namespace JaltevoTests
{
    public class PatchOperationTests
    {
        /// <summary>
        /// An entry is an op sign (+ new, - delete, ~ patch), then a kind letter in either case (f
        /// file, d folder), a space and the relative path. The path is kept whole, including a
        /// trailing separator.
        /// </summary>
        [Theory]
        [InlineData(@"+f data\a.pak", EPatchOp.ePatchOp_New, true, @"data\a.pak")]
        [InlineData(@"-d data\old\", EPatchOp.ePatchOp_Delete, false, @"data\old\")]
        [InlineData(@"~F bin64\game.dll", EPatchOp.ePatchOp_Patch, true, @"bin64\game.dll")]
        public void TextManifestEntryGivesOpKindAndWholePath(string a_entry, EPatchOp a_op, bool a_isFile, string a_path)
        {
            PatchOperation op = new PatchOperation(a_entry);

            Assert.Equal(a_op, op.PatchOp);
            Assert.Equal(a_isFile, op.IsFile);
            Assert.Equal(a_path, op.RelativePath);
        }

        /// <summary>
        /// A missing kind letter and an unknown one must both throw.
        /// </summary>
        [Theory]
        [InlineData(@"+ data\a.pak")]
        [InlineData(@"+x data\a.pak")]
        public void MalformedEntryThrows(string a_entry)
        {
            Assert.ThrowsAny<Exception>(() => new PatchOperation(a_entry));
        }

        [Fact]
        public void PatchOpFromStringMapsTheXmlManifestWords()
        {
            Assert.Equal(EPatchOp.ePatchOp_New, PatchOperation.PatchOpFromString("NewFile"));
            // The words match in any case, and an unknown word such as movefile throws.
            Assert.Equal(EPatchOp.ePatchOp_Delete, PatchOperation.PatchOpFromString("deletefile"));
            Assert.Equal(EPatchOp.ePatchOp_Patch, PatchOperation.PatchOpFromString("PatchFile"));
            Assert.Equal(EPatchOp.ePatchOp_None, PatchOperation.PatchOpFromString("NoOp"));
            Assert.ThrowsAny<Exception>(() => PatchOperation.PatchOpFromString("movefile"));
        }
    }
}
