<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<table border="1"><tr><th>Username</th><th>Full name</th><th>PosId</th><th>Roles</th><th>Comment</th><th></th></tr>
<% foreach (CleanCash.Classes.Config.AuthenticationElement user in users) { %><tr><td><%= user.Username %></td><td><%= user.FullName %></td><td><%= user.PosId %></td><td><%= user.Roles %></td><td><%= user.Comment %></td>
<td><form method="post" action="/admin/users"><input type="hidden" name="username" value="<%= user.Username %>"><input type="submit" name="action" value="Delete"></form></td></tr>
<% } %></table>
<h2>Add or edit a user</h2>
<form method="post" action="/admin/users">
Username <input name="username"> Password <input type="password" name="password"> Full name <input name="fullname"><br>
PosId (comma separated) <input name="posid"> Comment <input name="comment"><br>
Roles <input type="checkbox" name="roles" value="admin"> admin <input type="checkbox" name="roles" value="user"> user <input type="checkbox" name="roles" value="pos"> pos<br>
<input type="submit" name="action" value="Add"> <input type="submit" name="action" value="Edit">
</form>
</body></html>
