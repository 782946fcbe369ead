/*
 * Checks that iterateDirectory.TraverseTree reports every file of a three-level tree on the
 * console. The test captures Console.Out while it runs and checks each file's name and length. A
 * root that does not exist must raise ArgumentException.
 */
using System;
using System.IO;
using Xunit;

namespace pcdMagic.Tests
{
    public class IterateDirectoryTests
    {
        [Fact]
        public void ListsEveryFileOfANestedTreeWithItsLength()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "IMAGES", "IPE"));
            File.WriteAllBytes(Path.Combine(root, "top.txt"), new byte[3]);
            File.WriteAllBytes(Path.Combine(root, "IMAGES", "IMG0001.PCD"), new byte[17]);
            File.WriteAllBytes(Path.Combine(root, "IMAGES", "IPE", "INFO.IC"), new byte[42]);

            // TraverseTree reports on the console. The finally block puts the old writer back and
            // deletes the tree even if the call throws.
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                iterateDirectory.TraverseTree(root);
            }
            finally
            {
                Console.SetOut(saved);
                Directory.Delete(root, true);
            }

            string text = output.ToString();
            // Only "name: length," is matched, so whatever follows the comma is not checked.
            Assert.Contains("top.txt: 3,", text);
            Assert.Contains("IMG0001.PCD: 17,", text);
            Assert.Contains("INFO.IC: 42,", text);
        }

        [Fact]
        public void MissingRootThrows()
        {
            Assert.Throws<ArgumentException>(() => iterateDirectory.TraverseTree(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
        }
    }
}
