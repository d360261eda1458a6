<?php
// Poodle's page for Apache's own errors (403, 404, 500, 502, ...). Apache reaches it through an
// ErrorDocument under the /poodle-status alias that every Local Domain carries, and passes the
// status and the address that failed as REDIRECT_STATUS and REDIRECT_URL. Poodle rewrites this file.

$status = isset($_SERVER['REDIRECT_STATUS']) ? (int)$_SERVER['REDIRECT_STATUS'] : 404;
if ($status < 400) {
    $status = 404;
}
http_response_code($status);
header('Content-Type: text/html; charset=utf-8');

$pages = array(
    403 => array('Access denied', 'This site does not let this address in. A Local Domain answers only this computer unless Local Network is on in Poodle.'),
    404 => array('Page not found', 'Nothing is at this address. Check the spelling, or the site\'s document root in Poodle > Local Domains.'),
    500 => array('The site failed', 'Something went wrong while answering. Apache\'s error log in Poodle > Logs says what.'),
    502 => array('No answer from the site', 'The program behind this site (PHP or a dev server) is not answering. Start it, or restart Apache in Poodle.'),
);
$page = isset($pages[$status]) ? $pages[$status] : ($status >= 500 ? $pages[502] : array('Request refused', 'The server could not answer this request.'));
$address = isset($_SERVER['REDIRECT_URL']) ? $_SERVER['REDIRECT_URL'] : (isset($_SERVER['REQUEST_URI']) ? $_SERVER['REQUEST_URI'] : '/');
$host = isset($_SERVER['HTTP_HOST']) ? $_SERVER['HTTP_HOST'] : 'localhost';
$e = function ($text) {
    return htmlspecialchars((string)$text, ENT_QUOTES, 'UTF-8');
};
?><!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<title><?= $status ?> <?= $e($page[0]) ?></title>
<style>
body { font: 15px/1.5 system-ui, sans-serif; background: #f6f7f9; color: #1f2328; margin: 0; }
main { max-width: 640px; margin: 80px auto; padding: 28px 32px; background: #fff; border: 1px solid #d8dee4; border-radius: 10px; }
h1 { font-size: 22px; margin-top: 0; }
code { background: #f6f8fa; padding: 2px 6px; }
</style>
</head>
<body>
<main>
<h1><?= $status ?> &middot; <?= $e($page[0]) ?></h1>
<p><?= $e($page[1]) ?></p>
<p><code><?= $e($host . $address) ?></code></p>
<p><small>Served by Poodle.</small></p>
</main>
</body>
</html>
