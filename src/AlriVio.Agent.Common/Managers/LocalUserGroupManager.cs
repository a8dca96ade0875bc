namespace AlriVio.Agent.Common.Managers;

/// <summary>LocalUserDetail: ローカルユーザーの詳細表示 DTO</summary>
internal sealed record LocalUserDetailDto(
    string    name,
    string    fullName,
    string    sid,
    bool      disabled,
    bool      locked,
    bool?     passwordExpires,
    string    description,
    string[]  memberOf);

/// <summary>LocalGroup 情報 DTO</summary>
internal sealed record LocalGroupDto(
    string    name,
    string    sid,
    string    description,
    string[]  members);
