/*
 * Checks that a single tag string is non-empty, at most 64 characters, and made only of ASCII
 * letters, digits, hyphens and single inner spaces. The FluentValidation rules run in order and
 * report only the first rule that fails.
 */
using System;
using System.Linq;
using FluentValidation;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagValidator : AbstractValidator<string>
{
    private const int MaximumTagLength = 64;

    public TagValidator()
    {
        // StopOnFirstFailure means the Must predicates only ever see a non-empty string, so
        // indexing tag[0] and tag[Length-1] always has a character to read.
        RuleFor(x => x)
            .Cascade(CascadeMode.StopOnFirstFailure)
            .NotEmpty().WithMessage("Null or empty string can not be a valid tag")
            .NotNull().WithMessage("Tag should not be Null.")
            .Must(NotExceedMaxLength).WithMessage($"Tag Length should not be more than {MaximumTagLength}.")
            .Must(NotStartWithSpace).WithMessage("Tag should not begin with space.")
            .Must(NotEndWithSpace).WithMessage("Tag should not end with space.")
            .Must(NotContainInvalidCharacters)
            .WithMessage(
                "One ore more invalid character found in tag some of your tag names." +
                "Use only alphaneumaric English letters.")
            .Must(NotContainRedundantSpace)
            .WithMessage("Redundant Space is no allowed for tag");
    }

    /// <summary>
    /// Counts spaces and non-empty words; a tag passes only when words equal spaces plus one. For
    /// example, "red car" gives 1 space and 2 words, so it passes, while "red  car" gives 2 spaces
    /// and 2 words, so it fails.
    /// </summary>
    private bool NotContainRedundantSpace(string tag)
    {
        var spaceCount = tag.Count(x => x == ' ');
        var requiredSpace = tag.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;

        return spaceCount + 1 == requiredSpace;
    }

    /// <summary>
    /// Any character outside a-z, A-Z or 0-9 fails the tag unless it is a space or a hyphen. For
    /// example, "blue_sky" fails on the underscore.
    /// </summary>
    private bool NotContainInvalidCharacters(string tag)
    {
        foreach (var character in tag)
        {
            if (character < 'a' || character > 'z')
            {
                if (character < 'A' || character > 'Z')
                {
                    if (character < '0' || character > '9')
                    {
                        if (character == ' ' || character == '-') continue;

                        return false;
                    }
                }
            }
        }

        return true;
    }

    private bool NotEndWithSpace(string tag)
    {
        return tag[tag.Length - 1] != ' ';
    }

    private bool NotStartWithSpace(string tag)
    {
        return tag[0] != ' ';
    }

    /// <summary>
    /// The limit is inclusive, so a 64-character tag passes and a 65-character tag fails.
    /// </summary>
    private bool NotExceedMaxLength(string tag)
    {
        return tag.Length <= MaximumTagLength;
    }
}
