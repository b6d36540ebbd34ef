/*
 * Immutable records carrying the card number and member rows from the PDF parser to the card
 * composer.
 */
using System.Collections.Generic;

namespace NorroRex.Services;

public sealed record ArogyaSreeCardData(string CardNumber, IReadOnlyList<ArogyaSreeCardMember> Members);

public sealed record ArogyaSreeCardMember(int Index, string Name, string MaskedUid, string KycStatus);
