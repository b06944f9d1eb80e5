using System.Collections;

namespace TextUtilities
{
	/// <summary>
	/// Shared by all WordLinks in Links. Entries are master word positions; ComparedEntries are
	/// suspect positions of the comparison in progress.
	/// </summary>
	public class Word
	{
		// Word object contains everything we need to know about one particular
		// word, so one Word instance corresponds to one certain word in one
		// certain text and one "whole" word in the language.
		public ArrayList          Entries;	// List of numbers where this word occurs
		public ArrayList          ComparedEntries;  // List of numbers where this word occurs
		// in comparable format
		public ArrayList          Forms;	// All forms of the word as a list (returning
		// by Stemmer extractWordForms)

		private ArrayList		  Links;	// Links to all references containing this Word object

		public Word(WordLink Link)
		{
			Forms = new ArrayList();
			Entries = new ArrayList();
			ComparedEntries = new ArrayList();
			Links = new ArrayList();
			Links.Add(Link);
		}

		/// <summary>
		/// This function merges Links for all joined words and their word-forms
		/// </summary>
		public void Merge(WordLink LinkToMerge)
		{
			// ComparedEntries are not carried over; during master extraction they are still empty.
			// Every link of the merged Word is re-pointed here.
			Entries.AddRange(LinkToMerge.Word.Entries);
			Forms.AddRange(LinkToMerge.Word.Forms);
			Links.AddRange(LinkToMerge.Word.Links);
			foreach( WordLink l in LinkToMerge.Word.Links )
			{
				l.Word = this;
			}
		}

	}

}
