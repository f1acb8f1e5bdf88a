using System.IO;

using Xunit;

namespace Tests
{
  public class IonicGenTests : IClassFixture<SqlServerFixture>
  {
    readonly ApirProcess apir;

    /// <summary>The Contacts procedures, and templates/ where ionicgen reads them (c:\apir\templates\).</summary>
    public IonicGenTests(SqlServerFixture sql)
    {
      apir = sql.Apir();
      // "c:/apir/templates" is not rooted on Unix, so Path.Combine keeps apir.Dir in front. On
      // Windows the result would be c:/apir/templates itself.
      string templates = Path.Combine(apir.Dir, "c:/apir/templates");
      Directory.CreateDirectory(templates);
      foreach (string file in Directory.GetFiles(Path.Combine(ApirProcess.Root, "templates")))
        File.Copy(file, Path.Combine(templates, Path.GetFileName(file)));
      File.WriteAllText(Path.Combine(apir.Dir, "t.sql"), "CREATE TABLE Contacts (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50));\n");
      apir.Run("sqlexec -file:t.sql");
      apir.Run("sqlgen -table:Contacts");
    }

    string Read(string path) => File.ReadAllText(Path.Combine(apir.Dir, "out", path));

    [Fact]
    public void PageGeneratesItsFourFiles()
    {
      string output = apir.Run("ionicgen -r:Contacts -g:page -p:list -ionicPath:out");
      // The reported path uses backslashes even here.
      Assert.Contains(@"IonicGen: out\src\pages\contacts-list\contact-list.module.ts generated.", output);
      Assert.Contains("<span>{{ item.Name }}</span>", Read("src/pages/contacts-list/contact-list.html"));
      Assert.Contains("export class ContactListPage", Read("src/pages/contacts-list/contact-list.ts"));
      // Without -p, ionicgen lists the page types instead of generating.
      Assert.Matches(@"-pagetype:add\s+pagetypes", apir.Run("ionicgen -r:Contacts -g:page"));
      Assert.Contains("Resource Nope not found", apir.Run("ionicgen -r:Nope -g:model"));
      // Without -r, ionicgen prints an example command.
      Assert.Contains("apir ionicgen -r:contacts -g:page -p:list", apir.Run("ionicgen -g:model"));
    }

    [Fact]
    public void CrudGeneratesModelServiceAndPages()
    {
      apir.Run("ionicgen -r:Contacts -g:crud -ionicPath:out");
      Assert.Contains("Name?: string;", Read("src/models/contact.ts"));
      Assert.Contains("return this.http.put<Contact[]>(this.url + '/' + item.Id", Read("src/providers/contact.ts"));
      foreach (string page in new[] { "list", "edit", "add" })
        Assert.Contains($"export class Contact{char.ToUpper(page[0]) + page.Substring(1)}PageModule", Read($"src/pages/contacts-{page}/contact-{page}.module.ts"));
    }

    [Fact]
    public void LoginAndApiNeedNoResource()
    {
      apir.Run("ionicgen -g:api -ionicPath:out");
      // The URL comes from the default BaseAddress, because the settings here do not set one.
      Assert.Contains("{ name: 'Contacts', url: 'http://localhost:8080/Contacts' }", Read("src/providers/api.ts"));
      Assert.Contains(@"src\pages\login\login.scss generated.", apir.Run("ionicgen -g:login -ionicPath:out"));
      Assert.Contains("export class LoginPage", Read("src/pages/login/login.ts"));
    }
  }
}
