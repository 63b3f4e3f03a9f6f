namespace BelriNix.Application.Models;

/// <summary>Patrocinador projetado em uma tela física.</summary>
/// <param name="IsVisible">Indica se o patrocinador deve aparecer.</param>
/// <param name="Id">Identificador persistido, quando houver patrocinador.</param>
/// <param name="MediaPath">Caminho local da mídia.</param>
/// <param name="FillMode">Modo de preenchimento.</param>
public sealed record SceneSponsor(bool IsVisible, Guid? Id, string MediaPath, string FillMode);

/// <summary>Mensagem projetada em uma tela física.</summary>
/// <param name="IsVisible">Indica se a mensagem deve aparecer.</param>
/// <param name="Text">Texto legível aprovado.</param>
/// <param name="ImagePath">Caminho de imagem complementar.</param>
/// <param name="Animation">Animação segura.</param>
public sealed record SceneMessage(bool IsVisible, string Text, string? ImagePath, string Animation);
