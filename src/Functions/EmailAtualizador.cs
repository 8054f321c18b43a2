/*
 * Sends one HTML email through Mailer.NET with a fixed sender, a single fixed recipient, and a
 * fixed subject and body. The result is the Success flag reported by the library's Send call. Any
 * exception is replaced by a new Exception whose message joins the original Source and Message
 * with " - ".
 */
using PelsaRel.Models.ClientProjects;
using Mailer.NET.Mailer;
using System;
using System.Collections.Generic;

namespace PelsaRel.Functions
{
    class EmailAtualizador
    {
        public static bool Send(List<Models.ClientProject> projects)
        {
            var emailFrom = "remetente@empresa.example";

            var namefrom = "Atualizador Empresa Exemplo";

            try
            {
                if (emailFrom != "")
                {
                    Email email = new Email(EmailContentType.HTML)
                    {
                        From = new Contact { Name = namefrom.Trim(), Email = emailFrom }
                    };
                    var to = new List<Contact>
                            {
                                new Contact { Email = "destinatario@empresa.example" }
                            };
                        email.To = to;
                    email.Subject = "Projetos não atualizados";
                    email.Message = "Alguns projetos";

                    //chamada do método e retorno de sucesso ou não
                    return email.Send().Success;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                // Only the source and message text are carried into the new exception.
                throw new Exception(e.Source + " - " + e.Message);
            }
        }
    }
}
