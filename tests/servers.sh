#!/usr/bin/env bash
# Starts the mail servers that the tests (and a user trying the jobs) send to, on loopback:
# MailDev for SMTP with AUTH on 127.0.0.1:2525, Dovecot for IMAP with a Sent folder on
# 127.0.0.1:1143. User tester, password secret. Runs as root (Dovecot drops to its own user).
# MailDev writes each message to $DIR/smtp; Dovecot files the Sent copy in
# $DIR/imap/tester/Maildir/.Sent. MAILDEV names MailDev's npm folder.
set -eu
DIR=/tmp/gcmail-servers
MAILDEV=${MAILDEV:-/opt/maildev}
mkdir -p $DIR/smtp $DIR/imap $DIR/run
chown dovecot:dovecot $DIR/imap
cat > $DIR/dovecot.conf <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $DIR/run
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
first_valid_uid = 1
passdb {
  driver = static
  args = password=secret
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$DIR/imap/%u
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
  mailbox Sent {
    auto = create
    special_use = \Sent
  }
}
service imap-login {
  inet_listener imap {
    port = 1143
  }
}
CONF
dovecot -c $DIR/dovecot.conf
nohup "$MAILDEV/node_modules/.bin/maildev" -s 2525 --ip 127.0.0.1 --incoming-user tester --incoming-pass secret \
	-w 1080 --web-ip 127.0.0.1 --mail-directory $DIR/smtp > $DIR/maildev.log 2>&1 &
for i in $(seq 50); do
	(exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/1143) 2>/dev/null && exit 0
	sleep 0.2
done
echo "mail servers did not start; see $DIR/*.log" >&2
exit 1
