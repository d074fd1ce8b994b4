// Stand-in for Quizzpedia's database bootstrap: writes a few quiz questions into db.json.
const fs = require('fs');

const questions = [
    { question: 'What is the capital of France?', answer: 'Paris' },
    { question: 'How many continents are there?', answer: '7' },
    { question: 'Which planet is known as the red planet?', answer: 'Mars' }
];
fs.writeFileSync(__dirname + '/db.json', JSON.stringify(questions));
console.log('Database populated with ' + questions.length + ' questions');
