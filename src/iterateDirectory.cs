using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace pcdMagic
{
	/// <summary>
	/// Walks directories with an explicit stack instead of recursion, so tree depth does not grow
	/// the call stack. The order is depth-first, with the last listed subdirectory visited first.
	/// </summary>
	public class iterateDirectory  
	{

		// Process all files in the directory passed in, recurse on any directories  
		// that are found, and process the files they contain. 
		public static void TraverseTree(string root)
		{ 
			// Data structure to hold names of subfolders to be 
			// examined for files.
			Stack<string> dirs = new Stack<string>(20);

			// A missing root throws. Subdirectories are not checked this way; the catches below
			// handle them.
			if (!System.IO.Directory.Exists(root))
			{
				throw new ArgumentException();
			}
			dirs.Push(root);

			while (dirs.Count > 0) 
			{          
				string currentDir = dirs.Pop();
				string[] subDirs;
				try
				{
					subDirs = System.IO.Directory.GetDirectories(currentDir);
				}
				// An UnauthorizedAccessException exception will be thrown if we do not have
				// discovery permission on a folder or file. It may or may not be acceptable 
				// to ignore the exception and continue enumerating the remaining files and 
				// folders. It is also possible (but unlikely) that a DirectoryNotFound exception 
				// will be raised. This will happen if currentDir has been deleted by
				// another application or thread after our call to Directory.Exists. The 
				// choice of which exceptions to catch depends entirely on the specific task 
				// you are intending to perform and also on how much you know with certainty 
				// about the systems on which this code will run.
				catch (UnauthorizedAccessException e)
				{
					Console.WriteLine(e.Message);
					// A directory that cannot be listed is skipped along with everything beneath
					// it.
					continue;
				}
				catch (System.IO.DirectoryNotFoundException e)
				{
					Console.WriteLine(e.Message);
					continue;
				}

				string[] files = null;
				try
				{
				    files = System.IO.Directory.GetFiles(currentDir);
				}

				catch (UnauthorizedAccessException e)
				{
				    Console.WriteLine(e.Message);
				    // Subdirectories are pushed only after the file loop, so a failure here also
				    // skips this directory's subtree.
				    continue;
				}

				catch (System.IO.DirectoryNotFoundException e)
				{
				    Console.WriteLine(e.Message);
				    continue;
				}

				// Perform the required action on each file here.
				foreach (string file in files) 
				{
				    try
				    {
				        System.IO.FileInfo fi = new System.IO.FileInfo(file);
				        // Files are only listed to the console; nothing is changed.
				        Console.WriteLine("{0}: {1}, {2}", fi.Name, fi.Length, fi.CreationTime);
				    }
				    catch (System.IO.FileNotFoundException e) 
				    {
				        // If file was deleted by a separate application
				        //  or thread since the call to TraverseTree()
				        // then just continue.
				        Console.WriteLine(e.Message);
				        continue;
				    }
				}

				// Push the subdirectories onto the stack for traversal.
				foreach (string str in subDirs)
				    dirs.Push(str);
			}
		}
	}
}
