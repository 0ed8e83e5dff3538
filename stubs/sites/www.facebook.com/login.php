<!-- stand-in content for the site stand-in, not the real site -->
<html><head><title>Log In | Facebook</title></head><body>
<form id="login_form" action="/login.php?login_attempt=1" method="post">
<input type="hidden" name="lsd" value="AVqSample" />
<input type="text" class="inputtext" id="email" name="email" value="" />
<input type="password" class="inputpassword" id="pass" name="pass" value="" />
<input type="submit" value="Log In" />
</form>
</body></html>
