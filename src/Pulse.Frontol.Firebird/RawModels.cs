namespace Pulse.Frontol.Firebird;

// =============================================================================
// RawModels.cs — Сырые модели данных из Firebird.
//
// Эти модели содержат ТОЛЬКО сырые значения из БД — без нормализации,
// без парсинга, без превращения в enum-ы.
//
// Total, Quantity, Amount приходят как есть — строками.
// Числовые поля (ChequeType, Type, Measure) — целые или NULL, State — целое.
// =============================================================================


/// <summary>
/// Сырой документ из базы Frontol.
/// Данные приходят как есть — без конвертации в decimal.
/// </summary>
public record RawDocument(
    long     Id,           // Document ID
    string   Uuid,         // Document UUID
    string   Register,     // Register ID — may be NULL
    int      State,        // Document state
    int?     ChequeType,   // Cheque type
    int?     Education,    // Education (training) flag
    DateTime? CloseDate,   // Close date
    TimeSpan? CloseTime,   // Close time
    string   Total,        // Total as string (raw, parsed later)
    string   Number,       // Cheque number — may be NULL
    int?     IsFiscal = null  // Fiscal cheque flag — NULL if not present
);

/// <summary>
/// Сырая операция (позиция) из базы Frontol.
/// Quantity и Amount приходят как строки.
/// </summary>
public record RawOperation(
    long   Id,              // Operation ID
    long   DocumentId,      // FK to Document.Id
    int?   Type,            // Operation type
    string ProductCode,     // Product code
    string PositionId,      // Position ID
    string Quantity,        // Quantity as string (raw)
    string Amount,          // Amount as string (raw)
    string? PaymentCode = null,           // Payment code
    string? PaymentAmount = null,         // Payment amount
    string? PaymentReference = null       // Payment reference
);

/// <summary>
/// Страница данных из Firebird.
/// Содержит массивы документов и операций + пагинацию + метаданные запроса.
/// </summary>
public record RawPage(
    RawDocument[] Documents,     // Массив документов страницы
    RawOperation[] Operations,   // Массив операций страницы
    long   LastId,               // ID последнего документа (для cursor pagination)
    bool   More,                 // Есть ли ещё данные
    long   ElapsedMilliseconds,  // Время выполнения запроса
    int    QueryCount            // Счётчик запросов
);

/// <summary>Сырая номенклатура из Firebird.</summary>
public record RawProduct(
    string Code,      // Product code
    string? Name,     // Product name
    int?   Measure    // Unit of measurement
);

/// <summary>Сырой тип оплаты из Firebird.</summary>
public record RawPaymentType(
    string Code,  // Payment type code
    string Name   // Payment type name
);
