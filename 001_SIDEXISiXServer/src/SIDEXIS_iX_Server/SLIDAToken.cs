/*
 * Holds one token: a type character, its bytes and a length, set together by SetToken after
 * default construction. Only the type and the bytes can be read back.
 */
namespace SIDEXIS_iX_Server
{
    public class SLIDAToken
    {
        byte[] m_rgToken;
        char m_szTokenType;
        ushort m_nTokenLength;

        public byte[] rgToken
        {
            get
            {
                return m_rgToken;
            }
        }

        public char TokenType
        {
            get
            {
                return m_szTokenType;
            }   
        }

        public SLIDAToken()
        {
        }

        public void SetToken(char TokenType, byte[] rgToken, ushort TokenLength)
        {
            // Keeps the caller's array reference, so later changes to that array show through
            // rgToken.
            m_rgToken = rgToken;
            m_szTokenType = TokenType;
            m_nTokenLength = TokenLength;
        }

    }
}
