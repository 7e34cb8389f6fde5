/*
 * Expands a small line-based macro language in SQL text. A "--" comment line of the form "BEGIN
 * TEMPLATE Name(a, b)" starts collecting the following lines into a named template until "END
 * TEMPLATE", and "INSTANTIATE TEMPLATE Name(x, y)" replaces its own line with the body, with each
 * argument replaced by its parameter. Open definitions form a stack, so templates can nest; every
 * other line, including expanded ones, goes to the innermost open template or, when none is open,
 * to the output. Names share one dictionary across all nesting levels and must be unique, and
 * every error is rethrown with the line number where it occurred.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema
{
    public abstract class SQLTemplates
    {
        #region Class Template

        /// <summary>
        /// One template definition: the line it starts on, its name, its argument names and the
        /// body collected so far.
        /// </summary>
        private class Template
        {
            public readonly Int32 DefinitionLineNumber;
            public readonly String Name;
            public readonly String[] Arguments;
            public String Body;

            public Template(Int32 DefinitionLineNumber, String Name, String[] Arguments)
            {
                this.DefinitionLineNumber = DefinitionLineNumber;
                this.Name = Name;
                this.Arguments = Arguments;
                Body = String.Empty;
            }

            /// <summary>
            /// Used in error messages to show the name together with the line where the template
            /// was defined.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0} (определён в строке {1})", Name, DefinitionLineNumber);
            }

            /// <summary>
            /// Matching is case-sensitive plain text rather than whole words, so an argument name
            /// also replaces matching text inside longer identifiers.
            /// </summary>
            public String Instantiate(String[] Parameters)
            {
                if (Parameters.Length != this.Arguments.Length)
                    throw new ApplicationException(
                        String.Format(
                            "Невозможно инстанцировать SQL шаблон {0}, так как не задано нужное количество аргументов.", this));

                // One pass over the body: each argument name found is replaced by its parameter and
                // the inserted text is not scanned again. Where several names match at one place,
                // the one declared first wins.
                var pattern = String.Join("|", Array.ConvertAll(Arguments, Regex.Escape));
                // The matched text is mapped back to its argument's position; with Arguments
                // ["a","b"] and Parameters ["X","Y"], the body "SELECT a FROM b" gives "SELECT X
                // FROM Y".
                return Regex.Replace(Body, pattern, m => Parameters[Array.IndexOf(Arguments, m.Value)]);
            }
        }

        #endregion

        /// <summary>
        /// Used for both definitions and instantiations: the name is the text before the first '(',
        /// and the last character of the trimmed remainder, taken to be ')', is dropped. "Name( a ,
        /// b )" gives "Name" and ["a","b"]; since values are split on commas, an instantiation
        /// value cannot contain a comma.
        /// </summary>
        private static void ParseTemplateDefinition(String Token, out String TemplateName, out String[] TemplateArguments)
        {
            var tokens = Token.Split("(".ToCharArray(), 2);
            if (tokens.Length != 2)
                throw new ApplicationException(String.Format("Имя/параметры SQL шаблона заданы неверно."));

            TemplateName = tokens[0].Trim();

            var argumentList = tokens[1].Trim();
            argumentList = argumentList.Substring(0, argumentList.Length - 1).TrimEnd();
            TemplateArguments = argumentList.Split(",".ToCharArray());
            if (TemplateArguments.Length == 0)
                throw new ApplicationException(String.Format("SQL шаблон '{0}' задан без аргументов.", TemplateName));
            for (int p = 0; p < TemplateArguments.Length; p++)
                TemplateArguments[p] = TemplateArguments[p].Trim();
        }

        /// <summary>
        /// Reads the script one line at a time; the dictionary and the stack of open definitions
        /// live only for this call, so templates never carry over between scripts.
        /// </summary>
        public static String Process(String script)
        {
            var resultBuilder = new StringBuilder(script.Length);

            using (TextReader tr = new StringReader(script))
            {
                Int32 LineNumber = 0;
                var dict = new Hashtable();                             // Словарь template'ов.
                var definitionStack = new Stack();                      // Стек определений template'ов.     

                string line;
                while ((line = tr.ReadLine()) != null)
                {
                    ++LineNumber;
                    try
                    {
                        // Only lines that begin with "--" at the first column are examined; all
                        // leading and trailing dashes are trimmed, and keywords are matched in
                        // upper case while the name keeps its case.
                        if (line.StartsWith("--"))
                        {
                            var token = line.Trim(new[] { '-' }).Trim();
                            var tokenU = token.ToUpper();

                            // Определение template.
                            const String defineTokenU = "BEGIN TEMPLATE ";
                            if (tokenU.StartsWith(defineTokenU))
                            {
                                token = token.Substring(defineTokenU.Length);
                                String templateName;
                                String[] templateArguments;
                                ParseTemplateDefinition(token, out templateName, out templateArguments);
                                var template = new Template(LineNumber, templateName, templateArguments);
                                // A name already used anywhere in the script, nested or not, is
                                // rejected.
                                if (dict.Contains(templateName))
                                    throw new ApplicationException(String.Format("SQL шаблон '{0}' уже определён.", templateName));
                                dict.Add(templateName, template);
                                definitionStack.Push(template);
                                continue;
                            }

                            // Завершение определения template.
                            const String endDefineTokenU = "END TEMPLATE";
                            if (tokenU.StartsWith(endDefineTokenU))
                            {
                                // The token must be exactly "END TEMPLATE"; trailing text such as
                                // a name throws, and an END with no open definition makes Pop
                                // throw, which the catch below wraps.
                                if (token.Length != endDefineTokenU.Length)
                                    throw new ApplicationException("Завершение SQL шаблона END TEMPLATE имеет неправильную форму.");
                                definitionStack.Pop();
                                continue;
                            }
                            
                            // Инстанцирование template.
                            const String instantiateTokenU = "INSTANTIATE TEMPLATE ";
                            if (tokenU.StartsWith(instantiateTokenU))
                            {
                                token = token.Substring(instantiateTokenU.Length);
                                String templateName;
                                String[] templateArguments;
                                ParseTemplateDefinition(token, out templateName, out templateArguments);
                                // The Hashtable indexer returns null for an unknown name, which is
                                // turned into the "not defined" error.
                                var template = (Template)dict[templateName];
                                if (template == null)
                                    throw new ApplicationException(String.Format("SQL шаблон '{0}' не определён.", templateName));

                                // Instantiating a template that is still being defined, either
                                // itself or one of its enclosing templates, is rejected because
                                // its body is incomplete.
                                if (definitionStack.Count != 0)
                                {
                                    foreach (var x1 in definitionStack)
                                    {
                                        if (template.Name == ((Template)x1).Name)
                                            throw new ApplicationException(
                                                String.Format("Невозможно инстанцировать вложенный шаблон {0}, определение которого не закончено.", template));
                                    }
                                }
                                
                                // The expansion replaces the line and falls through, so inside an
                                // open definition it is stored expanded, at definition time; it is
                                // one string and is not scanned again for directives.
                                line = template.Instantiate(templateArguments);
                            }
                        }

                        // BEGIN and END lines never reach here because of the continue statements;
                        // other "--" lines pass through as ordinary text.
                        if (definitionStack.Count != 0)
                        {
                            // Сохраняем текст в template.
                            var currentTemplate = (Template)definitionStack.Peek();
                            // The expanded body already ends with a newline, so another one is
                            // added after it and a blank line follows each expansion.
                            currentTemplate.Body += line + Environment.NewLine;
                        }
                        else
                        {
                            // Собственно обработанный текст.
                            resultBuilder.Append(line);
                            resultBuilder.Append(Environment.NewLine);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any error, including one from Stack.Pop or Instantiate, is wrapped with
                        // the 1-based line number, and the original is kept as the inner
                        // exception.
                        throw new ApplicationException(String.Format("В строке {0} произошла ошибка.", LineNumber), e);
                    }
                }
                // Проверяем корректность стека определений после обработки всего текста.
                if (definitionStack.Count != 0)
                    throw new ApplicationException(String.Format("Определение SQL шаблона {0} на было закончено (отсутствует соответствующая запись END TEMPLATE).",
                        ((Template)definitionStack.Peek())));
            }

            // Reached only when every BEGIN TEMPLATE had a matching END TEMPLATE.
            return resultBuilder.ToString();
        }
    }
}
