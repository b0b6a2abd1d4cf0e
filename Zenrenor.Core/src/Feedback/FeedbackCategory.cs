namespace Zenrenor.Core.Feedback;

/// <summary>What a piece of feedback is about. Second spellings are aliases.</summary>
public enum FeedbackCategory
{
    Broken,
    Idea,
    Love,

    Bug = Broken,
    Like = Love,
}
