using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraVex.Services.Vocabulary;

/// <summary>
/// Projects a selected vocabulary term into the keywords and hierarchical
/// subject that are written to image metadata.
/// </summary>
public static class VocabPolicy
{
	/// <returns>
	/// The words to project, in order, first occurrence of each kept — and the
	/// full path joined with '|', which is what <c>HierarchicalSubject</c> holds.
	/// </returns>
	public static Result Apply(VocabularyPack pack, VocabTerm selected, VocabPolicyMode mode)
	{
		// The path and synonyms come from the resolved term, not from the one passed in.
		var target = pack.Resolve(selected);
		// Insert and EndElement nodes are left out of both the keywords and the hierarchical
		// subject.
		var explicitPath = pack.PathOf(target)
			.Where(n => n.Flag is not (VocabFlag.Insert or VocabFlag.EndElement))
			.ToList();

		// PathSynEnd appends only the target's synonyms; PathSynAlong puts each node's synonyms
		// right after it.
		var words = mode switch
		{
			VocabPolicyMode.Term => new List<string> { target.Term },
			VocabPolicyMode.Path => explicitPath.Select(n => n.Term).ToList(),
			VocabPolicyMode.PathSynEnd => [..explicitPath.Select(n => n.Term), .. pack.SynonymsOf(target.Id)],
			VocabPolicyMode.PathSynAlong => explicitPath
				.SelectMany(n => new[] { n.Term }.Concat(pack.SynonymsOf(n.Id)))
				.ToList(),
			_ => throw new ArgumentOutOfRangeException(nameof(mode)),
		};

		// Ordinal comparison, so "Dog" and "dog" are both kept; only exact repeats, such as a
		// synonym equal to a path term, are dropped.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var keywords = new List<string>(words.Count);

		foreach (var word in words)
		{
			if (seen.Add(word))
			{
				keywords.Add(word);
			}
		}

		// The subject ignores mode and de-duplication: path Animals, Dog gives "Animals|Dog".
		return new Result(
			keywords,
			string.Join('|', explicitPath.Select(n => n.Term)));
	}

	/// <summary>
	/// The mode in its wire spelling — lower_snake_case.
	/// </summary>
	public static string ToWire(VocabPolicyMode mode) => mode switch
	{
		VocabPolicyMode.Term => "term",
		VocabPolicyMode.Path => "path",
		VocabPolicyMode.PathSynEnd => "path_syn_end",
		VocabPolicyMode.PathSynAlong => "path_syn_along",
		_ => throw new ArgumentOutOfRangeException(nameof(mode)),
	};

	/// <summary>
	/// Unknown values are rejected rather than defaulted, so a typo from a
	/// caller fails loudly here instead of producing files with silently
	/// different vocabulary in them.
	/// </summary>
	public static VocabPolicyMode FromWire(string mode) => mode switch
	{
		"term" => VocabPolicyMode.Term,
		"path" => VocabPolicyMode.Path,
		"path_syn_end" => VocabPolicyMode.PathSynEnd,
		"path_syn_along" => VocabPolicyMode.PathSynAlong,
		_ => throw new ArgumentException($"Unknown policy mode '{mode}'", nameof(mode)),
	};

	public sealed record Result(IReadOnlyList<string> Keywords, string HierarchicalSubject);
}
