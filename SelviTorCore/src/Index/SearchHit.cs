/*
 * Pairs a document with its relevance score for result lists.
 */
namespace SelviTor.Core.Index;

public readonly record struct SearchHit(DocMeta Doc, float Score);
