namespace theShuntingYard;

using System.Collections.Generic;
using System.IO;

// Splits a library code operand into numbers, names and single-character operators, and orders
// them in postfix with the shunting-yard algorithm.
public class ShuntingYard
{
    public enum TokenType
    {
        Number,
        Variable,
        Operator,
        Parenthesis
    }

    public class Token
    {
        public Token(TokenType type, string value)
        {
            Type = type;
            Value = value;
        }

        public TokenType Type { get; }
        public string Value { get; }

        public override string ToString()
        {
            return Type + " " + Value;
        }
    }

    // Binding strength of the infix operators; '^' is the only one that groups to the right.
    static readonly Dictionary<string, int> precedence = new Dictionary<string, int>
    {
        { "|", 1 }, { "&", 2 }, { "+", 3 }, { "-", 3 }, { "*", 4 }, { "/", 4 }, { "^", 5 }
    };

    // The values of the tokens, joined in order, give back the text exactly.
    public List<Token> Tokenize(TextReader reader)
    {
        string text = reader.ReadToEnd();
        var tokens = new List<Token>();
        int pos = 0;

        while (pos < text.Length)
        {
            int start = pos;
            char c = text[pos++];

            if (char.IsLetter(c) || c == '_')
            {
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                {
                    pos++;
                }
                tokens.Add(new Token(TokenType.Variable, text.Substring(start, pos - start)));
            }
            else if (char.IsDigit(c) || c == '.')
            {
                // Takes in hex and suffixed forms such as 0X7FFF.
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '.'))
                {
                    pos++;
                }
                tokens.Add(new Token(TokenType.Number, text.Substring(start, pos - start)));
            }
            else if (c == '(' || c == ')')
            {
                tokens.Add(new Token(TokenType.Parenthesis, c.ToString()));
            }
            else
            {
                tokens.Add(new Token(TokenType.Operator, c.ToString()));
            }
        }

        return tokens;
    }

    public List<Token> ShuntingYardParse(IEnumerable<Token> tokens)
    {
        var output = new List<Token>();
        var stack = new Stack<Token>();

        foreach (Token token in tokens)
        {
            if (token.Type == TokenType.Number || token.Type == TokenType.Variable)
            {
                output.Add(token);
            }
            else if (token.Value == "(")
            {
                stack.Push(token);
            }
            else if (token.Value == ")")
            {
                while (stack.Count > 0 && stack.Peek().Value != "(")
                {
                    output.Add(stack.Pop());
                }
                // An unmatched ')' is dropped.
                if (stack.Count > 0)
                {
                    stack.Pop();
                }
            }
            else if (!precedence.ContainsKey(token.Value))
            {
                // A suffix such as '#' or '!' belongs to the operand just written.
                output.Add(token);
            }
            else
            {
                while (stack.Count > 0 && precedence.ContainsKey(stack.Peek().Value)
                    && (precedence[stack.Peek().Value] > precedence[token.Value]
                        || (precedence[stack.Peek().Value] == precedence[token.Value] && token.Value != "^")))
                {
                    output.Add(stack.Pop());
                }
                stack.Push(token);
            }
        }

        // An unmatched '(' is dropped.
        while (stack.Count > 0)
        {
            Token top = stack.Pop();
            if (top.Value != "(")
            {
                output.Add(top);
            }
        }

        return output;
    }
}
