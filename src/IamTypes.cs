namespace VELVADOR.IAM.Client;

// Shape khớp IAM svc POST api/Authorization/Check (JSON camelCase).
// Request body: { "userId": "<sub>", "tenantId": "<tenantId>", "permissions": ["a","b"] }
// Response body:           { "granted": { "a": true, "b": false } }
public sealed record AuthorizationCheckRequest(string UserId, string TenantId, string[] Permissions);

/// <summary>
/// Look permissions up with TryGetValue, since the indexer throws for a key the map lacks.
/// </summary>
public sealed record AuthorizationCheckResponse(Dictionary<string, bool> Granted);
