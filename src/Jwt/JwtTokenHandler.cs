using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace QuaraNo.Common.OpenLlm.Jwt;

public class JwtTokenHandler
{
    /// <summary>
    /// An HS256-signed token for the issuer and audience that expires lifetime minutes from now.
    /// HS256 takes a secret of at least 32 bytes.
    /// </summary>
    public string GenerateToken(string secret, string issuer, string audience, int lifetime)
    {
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken(issuer, audience, expires: DateTime.UtcNow.AddMinutes(lifetime), signingCredentials: credentials);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
